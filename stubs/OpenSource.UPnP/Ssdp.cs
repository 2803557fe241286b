// Stands in for the SSDP part of the OpenSource.UPnP library (written for this project): the
// multicast group, message text, and the choice of interface.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace OpenSource.UPnP
{
    /// <summary>
    /// SSDP (UPnP Device Architecture 1.0, part 1) over UDP 239.255.255.250:1900.
    /// The environment variable UPNP_MULTICAST_INTERFACE (an IPv4 address, e.g. 127.0.0.1) picks
    /// the interface that multicast is sent and received on; unset, the system's default
    /// interface is used, as the real library does. This switch is an addition of the stand-in so
    /// that tests and local runs keep all SSDP traffic on the loopback interface.
    /// </summary>
    internal static class Ssdp
    {
        internal static readonly IPAddress GROUP = IPAddress.Parse("239.255.255.250");
        internal const int PORT = 1900;
        internal static readonly IPEndPoint GROUP_ENDPOINT = new IPEndPoint(GROUP, PORT);
        internal const string SERVER = "Windows/10 UPnP/1.0 OpenSource.UPnP-stand-in/1.0";

        /// <summary>The configured multicast interface, or null for the system default.</summary>
        internal static IPAddress MulticastInterface
        {
            get
            {
                string value = Environment.GetEnvironmentVariable("UPNP_MULTICAST_INTERFACE");
                IPAddress address;
                return !string.IsNullOrEmpty(value) && IPAddress.TryParse(value, out address) ? address : null;
            }
        }

        /// <summary>A UDP socket for sending multicast on the configured interface.</summary>
        internal static UdpClient createSender(int localPort = 0)
        {
            UdpClient client = new UdpClient(AddressFamily.InterNetwork);
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, localPort));
            configureMulticast(client);
            return client;
        }

        internal static void configureMulticast(UdpClient client)
        {
            IPAddress iface = MulticastInterface;
            client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
            client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
            if (iface != null)
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, iface.GetAddressBytes());
        }

        /// <summary>
        /// A socket on port 1900 that gets the group's multicast. With onlyMulticast (control
        /// points on Unix) it is bound to the group address itself, so unicast searches sent to
        /// port 1900 of this host still reach the device listening there.
        /// </summary>
        internal static UdpClient createListener(bool onlyMulticast)
        {
            UdpClient client = new UdpClient(AddressFamily.InterNetwork);
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;
            client.Client.Bind(new IPEndPoint(onlyMulticast && unix ? GROUP : IPAddress.Any, PORT));
            IPAddress iface = MulticastInterface;
            try
            {
                client.JoinMulticastGroup(GROUP, iface ?? IPAddress.Any);
            }
            catch (SocketException)
            {
                // no multicast on this host: unicast searches still work
            }
            configureMulticast(client);
            return client;
        }

        internal static void send(UdpClient client, string message, IPEndPoint to)
        {
            byte[] data = Encoding.ASCII.GetBytes(message);
            try
            {
                client.Send(data, data.Length, to);
            }
            catch (SocketException)
            {
                // unreachable network: nothing to tell
            }
            catch (ObjectDisposedException)
            {
            }
        }

        internal static string search(string searchTarget, IPEndPoint to, int mx = 3)
        {
            return "M-SEARCH * HTTP/1.1\r\n"
                + "HOST: " + to + "\r\n"
                + "MAN: \"ssdp:discover\"\r\n"
                + "MX: " + mx + "\r\n"
                + "ST: " + searchTarget + "\r\n\r\n";
        }

        /// <summary>Parses an SSDP datagram: first line and headers (upper-cased names).</summary>
        internal static bool parse(byte[] data, out string firstLine, out Dictionary<string, string> headers)
        {
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            firstLine = null;
            string text;
            try
            {
                text = Encoding.UTF8.GetString(data);
            }
            catch (Exception)
            {
                return false;
            }
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lines.Length == 0) return false;
            firstLine = lines[0].Trim();
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            return true;
        }

        /// <summary>The local IPv4 address this host uses to reach the given address.</summary>
        internal static IPAddress localAddressFor(IPAddress remote)
        {
            try
            {
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(new IPEndPoint(remote, PORT));
                    return ((IPEndPoint)s.LocalEndPoint).Address;
                }
            }
            catch (SocketException)
            {
                return IPAddress.Loopback;
            }
        }

        /// <summary>The address announced in NOTIFY messages.</summary>
        internal static IPAddress announceAddress()
        {
            IPAddress iface = MulticastInterface;
            if (iface != null) return iface;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                        return a.Address;
            }
            return IPAddress.Loopback;
        }
    }
}
