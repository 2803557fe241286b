using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.TimeServiceAgent
{
    /// <summary>
    /// Compares the system time with a time server over SNTP. Parameters: timeServer,
    /// timeUnit (Milliseconds, Seconds, Minutes, Hours), compareValue (allowed difference in that
    /// unit) and noCorrection ("true": only report; otherwise a too large difference makes the
    /// Windows time service resync).
    /// </summary>
    public class TimeServiceAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(TimeServiceAgent));

        public override Result execute()
        {
            Result result = new Result("main", 1, Guid);
            string server = isParameterEmpty("timeServer") ? "time.windows.com" : Parameter["timeServer"];
            string unit = isParameterEmpty("timeUnit") ? "Seconds" : Parameter["timeUnit"];
            double compareValue = 10;
            if (!isParameterEmpty("compareValue"))
            {
                double.TryParse(Parameter["compareValue"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out compareValue);
            }
            bool noCorrection = !isParameterEmpty("noCorrection") && string.Equals(Parameter["noCorrection"], "true", StringComparison.OrdinalIgnoreCase);

            try
            {
                TimeSpan offset = getOffset(server);
                double difference = Math.Round(inUnit(offset, unit), 3);
                ResultState state = Math.Abs(difference) > compareValue ? ResultState.Error : ResultState.Ok;
                result.State = state;
                result.Message = (state == ResultState.Ok ? "--OK: " : "--ERROR: ") + "the system time differs " + difference + " " + unit + " from " + server;

                ResultValue timeVal = new ResultValue(state);
                timeVal.addValue("server", server);
                timeVal.addValue("difference", difference);
                timeVal.addValue("unit", unit);
                if (state != ResultState.Ok && !noCorrection)
                {
                    bool corrected = resync();
                    timeVal.addValue("corrected", corrected);
                    result.Message += corrected ? ", resync started" : ", resync failed";
                }
                result.addValue("timeinfo", timeVal);
            }
            catch (Exception ex)
            {
                log4.Error("TimeService " + server, ex);
                result.State = ResultState.Error;
                result.Message = "--ERROR: the time server " + server + " could not be asked";
                result.addValue("timeinfo", new ResultValue(ResultState.Error).addValue("server", server));
            }
            return result;
        }

        private static double inUnit(TimeSpan span, string unit)
        {
            switch ((unit ?? string.Empty).ToLowerInvariant())
            {
                case "milliseconds": return span.TotalMilliseconds;
                case "minutes": return span.TotalMinutes;
                case "hours": return span.TotalHours;
                default: return span.TotalSeconds;
            }
        }

        /// <summary>
        /// How far the local clock is ahead of the server's (negative when behind), over SNTP.
        /// </summary>
        private static TimeSpan getOffset(string server)
        {
            byte[] packet = new byte[48];
            packet[0] = 0x1B; // version 3, client mode
            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 5000;
                udp.Connect(server, 123);
                DateTime sent = DateTime.UtcNow;
                udp.Send(packet, packet.Length);
                IPEndPoint from = null;
                byte[] answer = udp.Receive(ref from);
                DateTime received = DateTime.UtcNow;
                if (answer.Length < 48) throw new InvalidOperationException("Short SNTP answer from " + server);
                TimeSpan serverAhead = TimeSpan.FromTicks(((ntpTime(answer, 32) - sent) + (ntpTime(answer, 40) - received)).Ticks / 2);
                return serverAhead.Negate();
            }
        }

        private static DateTime ntpTime(byte[] data, int index)
        {
            ulong seconds = (ulong)data[index] << 24 | (ulong)data[index + 1] << 16 | (ulong)data[index + 2] << 8 | data[index + 3];
            ulong fraction = (ulong)data[index + 4] << 24 | (ulong)data[index + 5] << 16 | (ulong)data[index + 6] << 8 | data[index + 7];
            return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
        }

        /// <summary>
        /// Asks the Windows time service to resync (w32tm /resync).
        /// </summary>
        private static bool resync()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("w32tm", "/resync");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit(30000);
                    return p.HasExited && p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                log4.Error("TimeService resync", ex);
                return false;
            }
        }
    }
}
