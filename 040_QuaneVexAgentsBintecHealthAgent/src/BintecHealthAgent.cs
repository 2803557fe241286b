/*
 * Runs a health check on a networked device and offers setup data for it, with all device queries
 * going through one shared BintecHealthFuncs helper. execute reads the ip plus optional selections
 * and thresholds, falling back to defaults where needed. It hands them with a prepared Result to
 * the helper, then adds a summary value. getRemoteData returns interface or dynDNS entries for the
 * selection named by its argument. getConfigurations proposes one configuration per discovered
 * host whose description matches. A static logger records failures from execute and getRemoteData.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.BintecHealthAgent;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace QuaneVex.Agents.BintecHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent("BintecHealthAgent", "8FB98554-0A53-4d14-B696-D34DE9093FEE", true, Author = "Jane Doe", Version = "1.0.511.0", CreateDate = "10.12.2012", Category = "Network")]
    public class BintecHealthAgent : GenericAgent
    {
        #region Attributes
        /// <summary>
        /// One helper instance serves both execute and getRemoteData, so every query goes through
        /// the same code.
        /// </summary>
        BintecHealthFuncs funcs = new BintecHealthFuncs();
        #endregion
        #region execute
        public override Result execute()
        {
            // The Result is built before validation, so even the missing-ip path returns a Result
            // carrying this agent's Guid.
            Result result = new Result("main", 100, this.Guid);

            // Without an ip the method returns Unknown at once and skips the summary value added
            // at the end.
            if (no_arguments())
            {
                result.State = ResultState.Unknown; //#no ip was given
                return result;
            }

            try
            {
                string ip = Parameter["ip"];

                string interfaces = string.Empty;
                string dynDnsIF = string.Empty;
                string vpnTunnels = string.Empty;
                // Each optional parameter keeps its default when empty: empty strings for the
                // three selections and "public" as community.
                string community = "public";

                if (!isParameterEmpty("dynDnsIF"))
                    dynDnsIF = Parameter["dynDnsIF"];

                if (!isParameterEmpty("interfaces"))
                    interfaces = Parameter["interfaces"];

                if (!isParameterEmpty("vpnTunnels"))
                    vpnTunnels = Parameter["vpnTunnels"];

                if (!isParameterEmpty("community"))
                    community = Parameter["community"];



                bool checkBandwidth = true;

                // An unparsable value such as "yes" makes TryParse fail and set false, so the
                // fallback restores true; only a parsable "false" turns the check off.
                if (!isParameterEmpty("checkBandwidth"))
                    if (!bool.TryParse(Parameter["checkBandwidth"], out checkBandwidth))
                        checkBandwidth = true;

                // TryParse of "abc" fails and sets 0, which is reset to 90. The inner empty catch
                // swallows any exception here, so the outer handler never sees it.
                int maxBandwidth = 90;
                try
                {
                    if (!isParameterEmpty("maxBandwidth"))
                        if (!int.TryParse(Parameter["maxBandwidth"], out maxBandwidth))
                            maxBandwidth = 90;
                }
                catch (Exception)
                {
                }


                // The helper receives the prepared result and returns the one used from here on;
                // its State feeds the summary.
                result = funcs.getBintecHealthInformation(ip, interfaces, dynDnsIF, vpnTunnels, community, checkBandwidth, maxBandwidth, result); //#get BintecHealthInformation and initialise the result
                

            }
            catch (Exception e)
            {
                log4.Error("Bintec Health, execute ", e);
                result.Message = "An unknown error occured during the initialisation of our Bintec Health check.";
                result.State = ResultState.Error;

                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // The summary mirrors the final State, whether set by the helper or by the catch
            // above, so every path past the ip check ends with a "summary" value.
            ResultValue summaryValue = new ResultValue(result.State);
            result.addValue("summary", summaryValue);
            return result;
        }
        #endregion
        #region Errorhandling
        /// <summary>
        /// Checks if an argument of the remote call is missing
        /// </summary>
        private bool no_arguments()
        {
            if (isParameterEmpty("ip"))
                return true;

            return false;
        }
        #endregion
        #region GetRemoteData
        public override RemoteData getRemoteData(string information)
        {
            RemoteData result = new RemoteData();
            Dictionary<string, string> interfaces = new Dictionary<string, string>();
            try
            {
                // The ip is required here as well; without it an error is returned before any
                // device is queried.
                if (isParameterEmpty("ip")) //#remote call for the interface
                {
                    result.setError("Please fill out at least the ip address of your Bintec device");
                    return result;
                }

                string community = "public";
                if (!isParameterEmpty("community"))
                    community = Parameter["community"];

                // "vpn" and any unknown key both call getInterfaces and differ only in the numeric
                // argument; the match is case sensitive, so "dyndns" takes the default branch.
                switch (information)
                {
                    case "vpn":
                        interfaces = funcs.getInterfaces(Parameter["ip"], 131, community);
                        break;
                    case "dynDNS":
                        interfaces = funcs.getDynDNS(Parameter["ip"], community);
                        break;
                    default:
                        interfaces = funcs.getInterfaces(Parameter["ip"], 6, community);
                        break;
                }

                // An empty set is marked as an error, and the loop below then adds nothing.
                if (interfaces.Count == 0)
                {
                    result.setError("No interfaces found!");
                }

                foreach (KeyValuePair<string, string> iface in interfaces)
                {
                    result.addValue(iface.Key, iface.Value.ToString());
                }
            }
            catch (Exception e)
            {
                log4.Error("Bintec, remoteData", e);
                result.setError("Failure while receving the Bintec data");
            }
            
            return result;
        }
        #endregion
        #region GetConfigurations
        public override List<Agent.AgentConfiguration> getConfigurations()
        {
            List<Agent.AgentConfiguration> Configurations = new List<Agent.AgentConfiguration>();

            try
            {
                // Any exception from discovery or the loop is swallowed, so the list returned
                // holds whatever was added before it, possibly nothing.
                Dictionary<string, DiscoverInfo> ips = SNMPDiscover.getDiscoverResults();

                foreach(var ip in ips)
                {
                    // Contains is a case-sensitive substring test on the discovered data.
                    if(ip.Value.Data.Contains("RT1202")) //#identify a Bintec device by its description
                    {
                        // Each match gets its own configuration, labelled with its address and
                        // carrying that address as the ip setting.
                        Agent.AgentConfiguration config = new Agent.AgentConfiguration(Guid, "Bintec Health" + " (" + ip.Key + ")", 30);
                        config.addSetting("ip", ip.Key);
                        Configurations.Add(config);

                    }
                }
               
            }
            catch (Exception)
            {                
            }
            return Configurations ;
        }


        /// <summary>
        /// Static, so one logger is shared by all instances.
        /// </summary>
        static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(BintecHealthAgent));
        #endregion
    }
}
