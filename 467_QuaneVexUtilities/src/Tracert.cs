using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace QuaneVex.Utilities {
    /// <summary>
    /// One hop of a trace route.
    /// </summary>
    public class TracertEntry {
        public int HopID { get; set; }
        public string Address { get; set; }
        public string Hostname { get; set; }
        public long ReplyTime { get; set; }
        public IPStatus ReplyStatus { get; set; }

        public override string ToString() {
            return string.Format("{0} | {1} | {2} | {3}ms | {4}", HopID, Hostname, Address, ReplyTime, ReplyStatus);
        }
    }

    public static class Tracert {
        /// <summary>
        /// Pings with a growing time to live until the host answers or maxHops is reached; each
        /// hop's router (or the host) is named when it resolves.
        /// </summary>
        public static IEnumerable<TracertEntry> tracert(string host, int maxHops, int timeout) {
            var entries = new List<TracertEntry>();
            using (var ping = new Ping()) {
                for (int ttl = 1; ttl <= maxHops; ttl++) {
                    PingReply reply = ping.Send(host, timeout, new byte[32], new PingOptions(ttl, true));
                    var entry = new TracertEntry { HopID = ttl, ReplyStatus = reply.Status, ReplyTime = reply.RoundtripTime };
                    if (reply.Address != null) {
                        entry.Address = reply.Address.ToString();
                        try {
                            entry.Hostname = Dns.GetHostEntry(reply.Address).HostName;
                        } catch (System.Net.Sockets.SocketException) {
                            entry.Hostname = entry.Address;
                        }
                    }
                    entries.Add(entry);
                    if (reply.Status == IPStatus.Success) {
                        break;
                    }
                }
            }
            return entries;
        }
    }
}
