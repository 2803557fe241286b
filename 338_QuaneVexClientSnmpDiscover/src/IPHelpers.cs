using System;
using System.Linq;
using System.Text;
using System.Net;

namespace QuaneVex.Client.SnmpDiscover
{
    /// <summary>
    /// Computes the first and last address of the /25 network of the given address, returned as a two-element array
    /// with the network address first and the broadcast address second.
    /// </summary>
    public class IPHelpers
    {

        public static System.Net.IPAddress[] getIPAddressRange(IPAddress address)
        {
            System.Net.IPAddress rangestart;
            System.Net.IPAddress rangeend;
            System.Net.IPAddress[] range = new System.Net.IPAddress[2];

            IPAddress ipAddress = address;
            int prefixLength = 25;
            int mask = ~(int)(uint.MaxValue >> prefixLength);
            byte[] ipAdressBytes = ipAddress.GetAddressBytes();
            // BitConverter emits the mask least significant byte first on little-endian machines,
            // so it is reversed to match the big-endian order of GetAddressBytes.
            byte[] maskAdressBytes = BitConverter.GetBytes((uint)mask).Reverse().ToArray();

            // find network address
            byte[] broadcastAddress = new byte[ipAdressBytes.Length];
            byte[] networkAddress = new byte[ipAdressBytes.Length];

            for (int i =0; i < ipAdressBytes.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAdressBytes[i] | (maskAdressBytes[i] ^ 255));
                networkAddress[i] = (byte)(ipAdressBytes[i] & (maskAdressBytes[i]));
            }

            rangestart = new System.Net.IPAddress(networkAddress);
            rangeend= new System.Net.IPAddress(broadcastAddress);

            range[0] = rangestart;
            range[1] = rangeend;

            return range;
        }

    }
}
