using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaneVex.RemoteInstall.Proxy.Discovery
{
    public class RemoteHost
    {
        /// <summary>
        /// The (host) name of the PC that this instance represents
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The domain that this PC belongs to, like AD or WORKGROUP
        /// </summary>
        public string Domain { get; set; } = "Unknown";

        /// <summary>
        /// The short summary of the operating system name
        /// </summary>
        public string OperatingSystem { get; set; } = "Unknown";

        /// <summary>
        /// A detailed variant of the summarized operating system name
        /// </summary>
        public string OperatingSystemVersion { get; set; } = "Unknown";

        /// <summary>
        /// True if the operating system is windows
        /// </summary>
        public bool IsWindows { get; set; }

        /// <summary>
        /// True if the operating system is a windows server, false if not
        /// </summary>
        public bool IsServer { get; set; }

        /// <summary>
        /// Stores the IP for the remote host which might be useful if the name is not resolvable
        /// by the QuaneVex 13 proxy (depends on the DNS resolution for this PC).
        /// Will be used instead of the Name if filled, of it is not the Name will be used.
        /// </summary>
        public string Ip { get; set; }

        /// <summary>
        /// Stores if the PC is reachable.
        /// </summary>
        public RemoteHostOnlineState OnlineState { get; set; }

        public RemoteHost()
        {
            // Starts empty, not null, so an unset IP exports as an empty string.
            Ip = string.Empty;
        }

        public JObject getJson()
        {
            JObject root = new JObject();
            // Exported lowercased while the property keeps its case. Name has no default, so a
            // null Name throws here.
            root.Add("name", Name.ToLower());
            root.Add("domain", Domain);
            root.Add("os", OperatingSystem);
            root.Add("osVersion", OperatingSystemVersion);
            root.Add("isWindows", IsWindows);
            root.Add("isServer", IsServer);
            // Written as the member name, e.g. "ONLINE" rather than 3, so renaming members changes
            // the JSON.
            root.Add("online", OnlineState.ToString());
            root.Add("ip", Ip);

            return root;
        }

        public override string ToString()
        {
            try
            {
                return getJson().ToString(Formatting.Indented);
            }
            catch (Exception)
            {
                // Any exception from getJson, such as a null Name, yields the type name instead,
                // so ToString does not throw.
                return base.ToString();
            }
        }
    }
}
