using System;
using System.Net;
using System.Net.Sockets;

namespace QuaneVex.Agent.Generics
{
    public abstract partial class GenericAgent
    {
        /// <summary>Time server asked by getServerTimeDifference (the Windows default).</summary>
        private const string TIME_SERVER = "time.windows.com";

        /// <summary>
        /// How far this machine's clock is ahead of the time server's (negative when behind), asked over
        /// SNTP (UDP 123) with the request's travel time taken out: local time minus the difference is the
        /// time mail servers stamp. Throws when the server does not answer within 5 seconds.
        /// </summary>
        public TimeSpan getServerTimeDifference()
        {
            byte[] packet = new byte[48];
            packet[0] = 0x1B; // no leap warning, version 3, client mode
            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 5000;
                udp.Connect(TIME_SERVER, 123);
                DateTime sent = DateTime.UtcNow;
                udp.Send(packet, packet.Length);
                IPEndPoint from = null;
                byte[] answer = udp.Receive(ref from);
                DateTime received = DateTime.UtcNow;
                if (answer.Length < 48) throw new InvalidOperationException("Short SNTP answer from " + TIME_SERVER);
                // Server receive (byte 32) and transmit (byte 40) times: offset = ((t1 - t0) + (t2 - t3)) / 2.
                TimeSpan offset = TimeSpan.FromTicks(((ntpTime(answer, 32) - sent) + (ntpTime(answer, 40) - received)).Ticks / 2);
                return offset.Negate();
            }
        }

        /// <summary>An NTP timestamp: seconds since 1900 and a 32-bit fraction, big-endian.</summary>
        private static DateTime ntpTime(byte[] data, int index)
        {
            ulong seconds = (ulong)data[index] << 24 | (ulong)data[index + 1] << 16 | (ulong)data[index + 2] << 8 | data[index + 3];
            ulong fraction = (ulong)data[index + 4] << 24 | (ulong)data[index + 5] << 16 | (ulong)data[index + 6] << 8 | data[index + 7];
            return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
        }
    }
}
