using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace QuaneVex.Utilities
{
    /// <summary>
    /// Signs requests of a client container to its OCC connector and checks them on the
    /// connector. The client sends the headers X-SE-Auth-Customer, -Container, -Time, -Nonce and
    /// -Signature (314 ContainerSignatureInterceptor); the connector checks them against its own
    /// customer number and secret key (316 RestAccessFilter). Method, path and body are not part
    /// of the signature, as the verifier gets none of them.
    /// Signature = Base64(HMAC-SHA256(key = UTF-8(secretKey),
    ///                                 "customer\ncontainer\ntime\nnonce")), time in Unix seconds.
    /// </summary>
    public static class ContainerSignature
    {
        public const string HEADER_CUSTOMER = "X-SE-Auth-Customer";
        public const string HEADER_CONTAINER = "X-SE-Auth-Container";
        public const string HEADER_TIME = "X-SE-Auth-Time";
        public const string HEADER_NONCE = "X-SE-Auth-Nonce";
        public const string HEADER_SIGNATURE = "X-SE-Auth-Signature";

        /// <summary>Accepted clock difference between client and connector.</summary>
        public static readonly TimeSpan MAX_CLOCK_SKEW = TimeSpan.FromMinutes(5);

        // nonces seen inside the accepted time window, so a captured request cannot be replayed
        private static readonly Dictionary<string, long> seenNonces = new Dictionary<string, long>();
        private static readonly object nonceLock = new object();

        public static Dictionary<string, string> create(int customerNr, string containerId, string secretKey)
        {
            string customer = customerNr.ToString(CultureInfo.InvariantCulture);
            string container = containerId ?? string.Empty;
            string time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            string nonce = Guid.NewGuid().ToString("N");

            return new Dictionary<string, string>
            {
                { HEADER_CUSTOMER, customer },
                { HEADER_CONTAINER, container },
                { HEADER_TIME, time },
                { HEADER_NONCE, nonce },
                { HEADER_SIGNATURE, sign(customer, container, time, nonce, secretKey) }
            };
        }

        /// <summary>
        /// True when the headers were made by create with the same customer number and secret key,
        /// inside the clock window, and the nonce was not seen before.
        /// </summary>
        public static bool isValid(string customer, string container, string time, string nonce, string signature,
            int customerNr, string secretKey)
        {
            if (string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(nonce))
                return false;
            if (customer != customerNr.ToString(CultureInfo.InvariantCulture))
                return false;

            long seconds;
            if (!long.TryParse(time, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                return false;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (Math.Abs(now - seconds) > (long)MAX_CLOCK_SKEW.TotalSeconds)
                return false;

            string expected = sign(customer, container ?? string.Empty, time, nonce, secretKey);
            if (!fixedTimeEquals(expected, signature))
                return false;

            lock (nonceLock)
            {
                // forget nonces that have left the window
                List<string> old = new List<string>();
                foreach (KeyValuePair<string, long> seen in seenNonces)
                    if (Math.Abs(now - seen.Value) > (long)MAX_CLOCK_SKEW.TotalSeconds)
                        old.Add(seen.Key);
                foreach (string key in old)
                    seenNonces.Remove(key);

                if (seenNonces.ContainsKey(nonce))
                    return false;
                seenNonces[nonce] = seconds;
            }
            return true;
        }

        private static string sign(string customer, string container, string time, string nonce, string secretKey)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                byte[] data = Encoding.UTF8.GetBytes(customer + "\n" + container + "\n" + time + "\n" + nonce);
                return Convert.ToBase64String(hmac.ComputeHash(data));
            }
        }

        private static bool fixedTimeEquals(string a, string b)
        {
            if (a.Length != b.Length)
                return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
