using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Agent.Tests
{
    /// <summary>
    /// An HTTPS server on 127.0.0.1 with a self-signed certificate that no system trusts. It counts
    /// the requests that reach it through the handshake and answers each with 200 and its body.
    /// </summary>
    internal sealed class SelfSignedHttps
    {
        // PKCS#12 (no password) of a self-signed certificate for CN=127.0.0.1, made with openssl.
        private const string Pfx = @"
            MIIJSQIBAzCCCQ8GCSqGSIb3DQEHAaCCCQAEggj8MIII+DCCA68GCSqGSIb3DQEHBqCCA6AwggOcAgEAMIIDlQYJKoZIhvcN
            AQcBMBwGCiqGSIb3DQEMAQMwDgQInZRbHOIxbvECAggAgIIDaBkjfPnOQ+N2JXsy/14n9LNcWi4CEJJ4PVnp47EWTdHLgPag
            bFqgtXJZcbhlQIiG74D7E/JicNcYYDkJmjumFFt2M/Ak5jnevnsSeigmZ1bJaMEh985CqXWlfn9UHhDkkKnJqZz2+1qKwSFx
            qWxC7VkNbyfGDF9w9ls/PdAkL1rDsJxxKkmjVrvL49H3wNo3Z0KrVLqM5SBpjjna3ZuA9iPSj3TDKT3sxkcAc1G02u6Pa6bo
            eGrSSoGrlLobOyWnaJykGQ+bh3vnTt5UYpuAwSSOT3fkK5WHchZorHDvREcEVb2K7zKyrb4UsNGihmfwzPDk9WBBNYp1AKuK
            WvW/lZfFEA5ylluZTHSDWQMWY8rMeGP5NjFIXKNe9+LzPPyBHGUMebNKtUlvZuMoa5Mhi2px+j397dSO+YHrtXVv5xdnW9Hb
            L0zth49bEXJNfCNdw7VJp5lFb61229tS5UlL3b7TqXi6fIiIFfucl6x1H1o85zS3Ecxe1ZbsOcat91y/u9O20H1u6AfSXyrG
            /UXGPEwjMzP+NiMEff/gIkes3ZLY2/VlYRmMxcpoQnlAwSQ4YqX5sRpuUehC24i6cAnE4mv2ODtpLcMMBZOjAlz1sKaS6dEL
            O47AXyut/QVLaAIFGPSsF0/mxy0P14uw4EQMuA64tstZmxvvBBRQwMm8JioA1/fL5fkowhCyG+Dr611vG78whEKXyqjONTpK
            vR1JGe1EJzTS8/xlFDngK2Xl8wydKcjGuaLTS13vXAtrJSJgKCaHQM+oTXMDCd7h481qAd/t9UIV2FG9GXhvgPTJdNg1HNki
            DlITp/JodBrVjhAFRkwChdAsvAAn0NltyOilUeqkWoNLALommBsWOSm+tGlbKGo6nLTYwZlDv5i7U1IyaR3e/crKJbG6AzQQ
            As++qm9Pnrbg2+sYXjK0qICEyYU15ym4jeWD6/0LXtVn4NaQyLn8DW7SmIiasqiXAkxsfc7AVz08m6Ik0APApxT8DJX4QPs6
            Rvhtfh2IFX6okmnFmx8BHVjqcxpXBWBISM6sAgL5cKusuXltKeF/GjHp2p5FrFnZY9K86/4RtpHJVBch1zDxVbydZ9aL8cIC
            znzEVJihL3Dn5AQnSdfh9s94TkeJXR2d2gwa7j+8L8ygI2Rikz7CYvHK0WQOMIIFQQYJKoZIhvcNAQcBoIIFMgSCBS4wggUq
            MIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECAMxBueLwcxKAgIIAASCBMgxHTGttKJv1XqmiF3K
            VVaFKWHBuyzJmFVSepbBBPNSeJQlVlR16Z5x0NX1ThgmC64ZI/FyWQ0RfviZgW4QzAZdylZ4hhO3OehPdoB9AveSZNHYfmJl
            4C0Rz6pWQ3xuWWM7/qGzLPJf+H2EhUmotDiWZ5W4Ys7OEIXLXP0IRMFYpSUyegAQgz0+u+/zC5gVwKZo9HcZAu+un2tAE3cL
            zjeicJ3rsPufvz21O+ahNsUhTrsOexRc+lFLf1NWR70dCIgLKXyXDfBhuiMGEDu7sK2brovo7g/0J4HCO1KSQg3slzay2jJc
            kKEJG3+ofRf9HZhK7mg6a5auQvt+dyg3hHvJOTQ36b3YQM83RYbgL09koknDX6H7gzZMAr2tDcqr2UL3RJ+XF707G1GGOtha
            0+jCDip0K7hnZZx9D/BQW8gReLEqFVuO14FCONVJBVpGiTLxjZrDilLgzRF6FU+/8fj4NPm3P/2cFneN3eB2vfgHRZ+D2Eee
            Hizrp6P2owoGxLbNwFejEARKZjl2Eks0J42hvX4im+8CJs+/975L/6AMoefarnCY/5DPdupVOMYjWoMsR3UmNAg03OFYfUWr
            mxZha0N0ztTD+4ZDfYRxcmbkP2GH1WheROsMEsMJUKeCrmLsyrWijiNASGy6SjXYhJ5Jklikq/vR9xq2DM2GQAb/6313fGvg
            L4bIkykfBxj8VENGdb/bgSNL3hpR1g2SnREp9tWG48hTuRTH8Y5kznVS3Ed7Kq1bKU5VODiGeSK7Z1lE5oNwSnmS97ij6To0
            vynhvNvUBVublPdAtenVUlqYX57p94p8acl6TgLr00YCamkMIvOEJxgmNTYIfWpnHLa6//SVNgKyPhmKQjHk7KVLh5zvVB2d
            QNaCMZI6O955LXHZwve0ce7WQoTxXbvD/NTDeH8aEBTXpnyccMMneTwfr7mb0xVeJu5mBPGmCdhO3qGCA2hi36nHunDfbkO5
            cJLkRxQNZQqLhLGgA8hCSpnVNx35lUtL3KFgAs+ZmuqbMI1HXHjDNxI8Tfso73XegEHR7SIaAMxkjxNbO89+FguhBenG8/Kv
            OEoZzf4cF1DYudXg5ZCe6+odAk3rXf4yBS1nIIdsMdXPz62jwCf4eeqazPeG+jesWbaWSEa/05aawtsgO75y319fL1sIwm16
            v8L2pXIsBRBtEzAbhr7rGYIx/N+9z0Fn4t+U4lCvfYC2+wEy89rqkvprhOzamffZQkHBj7s207nEjgjLlCQnIE3MofCghsRm
            ITXKciCgF7wVU20CXWwwIPgMAsl7x+kJXmm2z4DL/Gff0WZIc8ua/s9VyZ0RodRGFPUkyiiOqHiAdqRsVN2ks9SDma56O5Z/
            rcICYgs36znUvcmmeRdT5tkDkpmuwX0vc6ebN+B+92K4C5zPdtyotcSeuqcp80tB8wWg8h+/Utsj/13dETlY2QdhoSQzpHUx
            B1W2lc3AjJka08bOXFunkyPpzfytkkiHrmnOSshctOMIq8jNhxV1fzRAcdPnC8uizNEI9mduboAFcmVUvamxrO7vqT5eXxrr
            7UxwAqR9VgCsne6bx4djxcV9rkjsnroWyDpIyUxtdduVffXK+iMu/uAsBESXYCuCi4xfF9Zap0HsicUxJTAjBgkqhkiG9w0B
            CRUxFgQUez51VpBnexYIx59Gg7O/Rdk9SLQwMTAhMAkGBSsOAwIaBQAEFCfsEz+T4W0H9LERaMgR6WgWZ3/yBAhluYVOFKnK
            zAICCAA=";

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private int requests;

        public SelfSignedHttps(string body)
        {
            var certificate = new X509Certificate2(Convert.FromBase64String(Pfx), string.Empty);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                        using (var ssl = new SslStream(client.GetStream()))
                        {
                            try
                            {
                                ssl.AuthenticateAsServer(certificate);
                                var reader = new StreamReader(ssl, Encoding.ASCII);
                                string line = reader.ReadLine();
                                if (line == null)
                                    continue;
                                Interlocked.Increment(ref requests);
                                while (!string.IsNullOrEmpty(line = reader.ReadLine())) { }
                                var answer = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: "
                                    + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
                                ssl.Write(answer, 0, answer.Length);
                            }
                            catch (Exception) { }   // the client refused the certificate or hung up
                        }
                    }
                }
                catch (Exception) { }   // stopped
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Requests whose first line arrived, i.e. that the client sent after accepting the certificate.</summary>
        public int Requests => Volatile.Read(ref requests);

        public void Stop() => listener.Stop();
    }
}
