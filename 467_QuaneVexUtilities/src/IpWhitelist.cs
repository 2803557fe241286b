using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace QuaneVex.Utilities {
    /// <summary>
    /// A comma separated list of IPv4 or IPv6 addresses or wildcard patterns such as 192.168.1.*.
    /// </summary>
    public static class IpWhitelist {
        /// <summary>
        /// An empty list is valid (it allows nothing extra).
        /// </summary>
        public static bool isValid(string whitelist) {
            return string.IsNullOrEmpty(whitelist) || entries(whitelist).All(e => IPAddress.TryParse(e, out _) || Regex.IsMatch(e, @"^[0-9a-fA-F.:*]+$") && e.Contains("*"));
        }

        /// <summary>
        /// The address of "ip", "ip:port" or "[ipv6]:port", null when it can't be read.
        /// </summary>
        public static IPAddress parseAddress(string remoteAddress) {
            if (string.IsNullOrWhiteSpace(remoteAddress)) {
                return null;
            }
            string text = remoteAddress.Trim();
            if (text.StartsWith("[")) {
                text = text.Substring(1, text.IndexOf(']') - 1);
            } else if (text.Count(c => c == ':') == 1) {
                text = text.Substring(0, text.IndexOf(':'));
            }
            return IPAddress.TryParse(text, out IPAddress ip) ? ip : null;
        }

        public static bool matches(string whitelist, IPAddress ip) {
            string address = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4().ToString() : ip.ToString();
            return entries(whitelist).Any(e => Regex.IsMatch(address, "^" + Regex.Escape(e).Replace("\\*", "[0-9a-fA-F]+") + "$", RegexOptions.IgnoreCase));
        }

        private static string[] entries(string whitelist) {
            return whitelist.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToArray();
        }
    }
}
