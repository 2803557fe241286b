/*
 * Describes a proxy connection. It is built either empty or from raw strings, and the type word is
 * parsed into the ProxyType enum; the address and credentials are taken over only when that type
 * is not NO.
 */
using QuaneVex.DataTypes.Enums;
using System;

namespace ErrorReportV2.Logic.ConnectionTest
{
    class Proxy
    {
        public string Url { get; set; }
        /// <summary>
        /// Port keeps 8080 unless the parameterized constructor assigns the given port to a non-NO
        /// proxy.
        /// </summary>
        public int Port { get; set; } = 8080;
        public string Username { get; set; } = String.Empty;
        public string Password { get; set; } = String.Empty;
        public string Domain { get; set; } = String.Empty;
        public ProxyType Type { get; set; }

        public Proxy()
        {
        }

        public Proxy(string url, int port, string proxyType, string domain, string username, string password)
        {
            // Enum.Parse is case-sensitive here and throws on a null or unknown type word, so
            // construction fails before any other property is set.
            this.Type = (ProxyType)Enum.Parse(typeof(ProxyType), proxyType);
            if (this.Type != ProxyType.NO)
            {
                this.Url = url;
                try
                {
                    this.Port = port;
                }
                catch
                {
                    // do nothing for the moment
                }

                // A null or empty argument leaves the String.Empty default in place instead of
                // overwriting it.
                if (String.IsNullOrEmpty(username) == false) { this.Username = username; }
                if (String.IsNullOrEmpty(password) == false) { this.Password = password; }
                if (String.IsNullOrEmpty(domain) == false) { this.Domain = domain; }
            }
        }
    }
}
