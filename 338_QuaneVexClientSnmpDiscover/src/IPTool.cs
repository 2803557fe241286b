using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace QuaneVex.Client.SnmpDiscover
{
    /// <summary>
    /// The IPv4 network of one local address: its subnet mask (from the interface that holds the
    /// address), classful class, prefix, host count and address range. Used by Program to decide
    /// whether the local network is small enough (a /24 or smaller) to walk, and which addresses
    /// to probe.
    /// </summary>
    public class IPTool
    {
        private readonly IPAddress address;
        private int prefix;

        public IPTool(string ip)
        {
            address = IPAddress.Parse(ip);
            prefix = getNetworkMaskByMask(GetSubnetMask().ToString());
        }

        /// <summary>The mask of the interface that holds the address; 255.255.255.0 when none is found.</summary>
        public IPAddress GetSubnetMask()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork && a.Address.Equals(address) && a.IPv4Mask != null
                        && !a.IPv4Mask.Equals(IPAddress.Any))
                        return a.IPv4Mask;
            return IPAddress.Parse("255.255.255.0");
        }

        /// <summary>Classful network class of the address: 0 = A, 1 = B, 2 = C, 3 = D, 4 = E.</summary>
        public int getNetworkClass()
        {
            byte first = address.GetAddressBytes()[0];
            if (first < 128) return 0;
            if (first < 192) return 1;
            if (first < 224) return 2;
            if (first < 240) return 3;
            return 4;
        }

        /// <summary>The prefix length of a dotted mask, e.g. 255.255.255.0 gives 24.</summary>
        public int getNetworkMaskByMask(string mask)
        {
            return IPAddress.Parse(mask).GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
        }

        public void setNetworkPrefix(int networkPrefix)
        {
            if (networkPrefix < 0 || networkPrefix > 32)
                throw new ArgumentOutOfRangeException(nameof(networkPrefix));
            prefix = networkPrefix;
        }

        /// <summary>Usable host addresses in the network (network and broadcast address excluded).</summary>
        public long getMaxNetworkHosts()
        {
            return Math.Max(0L, (1L << (32 - prefix)) - 2);
        }

        /// <summary>Network address and broadcast address of the network, as text.</summary>
        public string[] getNetworkIPRange()
        {
            byte[] bytes = address.GetAddressBytes();
            uint ip = ((uint)bytes[0] << 24) | ((uint)bytes[1] << 16) | ((uint)bytes[2] << 8) | bytes[3];
            uint mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            return new[] { toText(ip & mask), toText((ip & mask) | ~mask) };
        }

        private static string toText(uint ip)
        {
            return new IPAddress(new[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip }).ToString();
        }
    }
}
