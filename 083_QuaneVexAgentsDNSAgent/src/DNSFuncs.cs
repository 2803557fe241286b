/*
 * Resolves a hostname through the system DNS resolver and checks whether an expected ip appears
 * among the addresses, writing the outcome into a Result supplied by the caller. getDNSInfo strips
 * a leading scheme and resolves through getHostEntries, retrying once after a 30 second pause. It
 * then records each found address, a match or no-match dnsInfo value, a 1 or 0 measurement and a
 * readable message. Failures inside it do not propagate: they set the result to ERROR and add a
 * marker value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;
using System.Net.NetworkInformation;
using System.Net;
using System.Threading;

namespace QuaneVex.Agents.DNSAgent
{
    public class DNSFuncs
    {
        /// <summary>
        /// Logs under the DNSAgent type, so entries share the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DNSAgent));

        /// <summary>
        /// Resolves the hostname and checks whether the expected ip is among the resolved addresses
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="hostname"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public Result getDNSInfo(string ip, string hostname, Result result)
        {
            StringBuilder message = new StringBuilder();

            message.AppendLine("DNS Overview");
            message.AppendLine("------------------------------");


            IPAddress[] ips_resoldes = null;
            try
            {
                // Starts at 0, so a run that never reaches the match check reports no hit.
                result.MeasurementValues = new MeasurementValues(0, MeasurementUnit.Lines6);

                //remove http, since it can't be resolved
                if (hostname.StartsWith("https://"))
                {
                    hostname = hostname.Remove(0, 8);
                }

                if (hostname.StartsWith("http://"))
                {
                    hostname = hostname.Remove(0, 7);
                }

                ips_resoldes = getHostEntries(hostname);
            }
            catch (Exception ex)
            {
                log4.Debug("DNS Agent resolving failed ", ex);
                // Blocks the calling thread for 30 seconds before the single retry. If the retry
                // also throws, ips_resoldes stays null and the else branch below reports the
                // error.
                Thread.Sleep(30000);

                try
                {
                    ips_resoldes = getHostEntries(hostname);
                }
                catch (Exception e)
                {
                    log4.Error("DNS Agent, waited 30 seconds after first resolve failed, nothing changed", e);
                }
            }

            try
            {
                // This is null only when both lookups threw. An empty array still enters this
                // branch and ends as no match with ERROR state.
                if (ips_resoldes != null)
                {
                    //Sum up all resolved ips
                    int arr_length = ips_resoldes.Length;

                    StringBuilder sbResolved = new StringBuilder();
					bool found = false;

					for (int i = 0; i < arr_length; i++)
                    {
						string currIpFound = ips_resoldes[i].ToString();
						if (ip.ToString().CompareTo(currIpFound.ToString()) == 0)
                        {
                            result.MeasurementValues.setValue("DNS Resolve", 1);
							found = true;
						}

						sbResolved.AppendLine("--IP: " + currIpFound);
                        ResultValue value = new ResultValue(ResultState.INFO);
                        value.addValue("ip", currIpFound);
                        // addValue is called with the key foundIps once per resolved address.
                        result.addValue("foundIps",value);
                    }

                    var dnsInfo = (ResultValue)null;

					// A match only marks dnsInfo OK and leaves result.State as the caller set it,
					// while a miss forces ERROR.
					if (found)
                    {
                        message.AppendLine("--OK: IP Match from DNS Resolve: " + hostname + " " + ip);
                        dnsInfo = new ResultValue(ResultState.OK);
                    }
                    else
                    {
                        dnsInfo = new ResultValue(ResultState.ERROR);
                        result.State = ResultState.ERROR;
						result.MeasurementValues.setValue("DNS Resolve", 0);
						message.AppendLine("--ERROR: No IP Match from DNS Resolve: " + hostname);
                    }


					//Create a result
					dnsInfo.addValue("host", hostname);
					dnsInfo.addValue("ip", ip);

                    result.addValue("dnsInfo", dnsInfo);

                    message.AppendLine();
                    message.AppendLine("Found IP addresses:");
                    message.AppendLine(sbResolved.ToString());
                }
                else
                {
                    result.State = ResultState.ERROR;
                    message.AppendLine("--ERROR: No dns resolve possible! Please check if your settings are correct!");
                    result.addValue("noRslv", new ResultValue(ResultState.ERROR));
                }
            }
            catch (Exception ex)
            {
                log4.Error("DNS check do", ex);
                message.AppendLine("Could not read DNS status");
                result.State = ResultState.ERROR;
                result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
            }

            // Assigned after both try blocks, so the message is set on success and on every error
            // path.
            result.Message = message.ToString();
            return result;
        }

        public IPAddress[] getHostEntries(string name)
        {
            // GetHostEntry throws when the lookup fails, and both callers rely on catching that.
            var ips =  System.Net.Dns.GetHostEntry(name);
            return ips.AddressList;
        }
    }
}
