using System.Net;
using System.Net.Sockets;
using System.Globalization;

namespace QuaneVex.Util
{
    public static class WakeOnLanTools
    {
        public static void SendMagicPacket(byte[] macAddress)
        {
            using (UdpClient client = new UdpClient())
            {
                // The packet is broadcast on UDP port 9.
                client.Connect(IPAddress.Broadcast, 9);

                // WOL packet contains a 6-bytes header and 16 times a 48-bit (6 bytes) of the MAC address
                byte[] packet = new byte[17 * 6];

                // Leading 6 bytes of the packet (before the MAC addresses) are set to 0xFF.
                for (int i = 0; i < 6; i++)
                    packet[i] = 0xFF;

                // Sets byte 7 through 102 (16 times the MAC address).
                for (int i = 1; i <= 16; i++)
                    for (int j = 0; j < 6; j++)
                        packet[i * 6 + j] = macAddress[j];

                client.Send(packet, packet.Length);
            }
        }

        public static void SendMagicPacket(string macAddress)
        {
            // Accepts hex pairs split by ':' or '-'. Fewer than six parts makes the packet fill
            // throw.
            SendMagicPacket(macAddress.Split(':', '-').Select(m => byte.Parse(m, NumberStyles.AllowHexSpecifier)).ToArray());
        }
    }
}
