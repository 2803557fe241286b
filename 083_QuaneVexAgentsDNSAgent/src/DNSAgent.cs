/*
 * Runs a DNS check as an agent. execute reads the hostname and ip parameters and passes them to
 * the DNSFuncs helper, which resolves the hostname and records whether ip is among the results;
 * execute then appends a summary value that mirrors the final state. getRemoteData resolves only
 * the hostname and returns its addresses as entries. It reports missing input, an empty result or
 * an exception through the returned data's error instead of throwing. Both paths use the same
 * funcs field, and both strip a leading http or https scheme before resolving.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System.Net.Mail;
using log4net;
using System.Net.NetworkInformation;
using System.Net;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.DNSAgent
{
    [Agent("DNSAgent", "0F70E1BE-2B2A-4317-8DFB-DD1ECFED9F4A", false, Author = "Alex Example",  Version = "1.0",  CreateDate = "05.08.2008",  Category = "Network")]

    public class DNSAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DNSAgent));

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

			// Both parameters must be filled; if either is missing the check is reported
			// INCOMPLETE and the resolver is never called.
			if (no_arguments())
			{
                result.State = ResultState.INCOMPLETE;
                return result;
			}

            try
			{
                string ip = Parameter["ip"];
                string hostname = Parameter["hostname"].Trim();
                // getDNSInfo fills and returns the same result object, so the summary below sees
                // the state it set.
                result = funcs.getDNSInfo(ip, hostname, result);
            }
            catch (Exception ex)
            {
                log4.Error("DnsAgent, unknown init error", ex);
                result.State = ResultState.ERROR;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our dns check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            // This runs after the catch, so it reflects either the resolver's state or the ERROR
            // set above.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public override RemoteData getRemoteData(String information)
        {
            RemoteData data = new RemoteData();
            try
            {
                if (isParameterEmpty("hostname"))
                {
                    //Please fill out the hostname first!
                    data.setError("Please fill out the hostname first!");
                }
                else
                {
                    var hostname = Parameter["hostname"].ToString().Trim();

                    if (hostname.StartsWith("https://"))
                    {
                        hostname = hostname.Replace("https://", "");
                    }

                    if (hostname.StartsWith("http://"))
                    {
                        hostname = hostname.Replace("http://", "");
                    }

                    var ipAddresses = new List<IPAddress>(funcs.getHostEntries(hostname));


                    if (ipAddresses.Count == 0)
                    {
                        data.setError("No resolved ip found for hostname!");
                    }
                    else
                    {
                        foreach (var ipAddress in ipAddresses)
                        {
                            // Each address is stored with its text form as both the key and the
                            // value.
                            data.addValue(ipAddress.ToString(), ipAddress.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("DNSAgent, getRemote", ex);
                data.setError("Unknown error occured during resolving!");
            }

            return data;
        }

        public bool no_arguments()
        {
			if (isParameterEmpty("hostname") || isParameterEmpty("ip"))
                return true;
            else
                return false;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// DNSFuncs keeps no per-call instance state, so one instance serves every call of this
        /// agent.
        /// </summary>
        DNSFuncs funcs = new DNSFuncs(); // Class with agent functions DnsFuncs.cs
    }
}
