/*
 * Checks whether a host answers ICMP echo, trying up to a given number of times and logging each
 * failed try at debug level.
 */
using System;
using System.Net.NetworkInformation;

namespace QuaneVex.Agents.Helpers.NetworkInfo
{
    public class Network
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(Network));
        
        public static bool pingDevice(string ipOrHost, int retries, int waitTime)
        {
            bool result = false;
            // Stops at the first successful reply, and zero or negative retries return false
            // without sending anything. A thrown exception, such as an unresolvable host name,
            // counts as a failed try.
            for (int i = 0; i < retries; i++)
            {
                Ping p = new Ping();
                try
                {
                    PingReply reply = p.Send(ipOrHost);

                    if (reply.Status == IPStatus.Success)
                    {
                        result = true;
                        break;
                    }
                    else
                    {
                        log4.Debug("Ping to " + ipOrHost + " failed with Code: " + reply.Status);
                    }

                }
                catch (Exception ex)
                {
                    log4.Debug("Ping to " + ipOrHost + " failed", ex);
                }
            }
            return result;
        }
    }
}
