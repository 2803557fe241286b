// Stands in for ARSoft.Tools.Net.DomainName and the IPAddress extension GetReverseLookupDomain (no
// registry serves ARSoft.Tools.Net for net48), with the members 232 calls: a domain name as its labels.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ARSoft.Tools.Net
{
    public class DomainName
    {
        public DomainName(string[] labels)
        {
            Labels = labels;
        }

        public string[] Labels { get; }

        /// <summary>"mail.example.com" or "mail.example.com."; empty labels (the root's dot) are left out.</summary>
        public static DomainName Parse(string s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            return new DomainName(s.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>The fully qualified form, with the root's trailing dot.</summary>
        public override string ToString()
        {
            return string.Join(".", Labels) + ".";
        }
    }

    public static class IPAddressExtensions
    {
        /// <summary>1.2.3.4 gives 4.3.2.1.in-addr.arpa; an IPv6 address its reversed nibbles under ip6.arpa.</summary>
        public static DomainName GetReverseLookupDomain(this IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                return new DomainName(bytes.Reverse().Select(b => b.ToString()).Concat(new[] { "in-addr", "arpa" }).ToArray());
            }
            return new DomainName(bytes.Reverse().SelectMany(b => new[] { (b & 0xF).ToString("x"), (b >> 4).ToString("x") }).Concat(new[] { "ip6", "arpa" }).ToArray());
        }
    }
}
