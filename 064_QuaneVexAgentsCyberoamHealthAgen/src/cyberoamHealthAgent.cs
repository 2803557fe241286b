/*
 * Runs a device health check through SNMP-style parameters (ip, community) and serves lookup data
 * for templates. execute reads the required and optional parameters, falls back to defaults, and
 * hands them with the result object to the shared funcs helper. It then adds a "summary" value
 * that mirrors the final state. getRemoteData returns either the helper's service entries or its
 * licence names. Both methods check for ip and community first through no_arguments, and both turn
 * exceptions into error states instead of throwing.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using log4net;

namespace QuaneVex.Agents.CyberoamHealthAgent
{
    [Agent("CyberoamHealthAgent", "64F44BEB-C4DA-4CA9-B37F-9A939280F9A5", true, Author = "Alex Example", Version = "1.0", CreateDate = "08.06.2015", Category = "Network")]
    public class CyberoamHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(CyberoamHealthAgent));
        /// <summary>
        /// One helper instance per agent object, used by both execute and getRemoteData.
        /// </summary>
        private CyberoamHealthAgentFuncs funcs = new CyberoamHealthAgentFuncs();//here, because the funtions are used multiple times


        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            String states = string.Empty;
            String servicesList = string.Empty;
            // These defaults stay in effect when the matching parameter is empty: no expiryDate
            // gives 30, and no usageLimit gives 90.
            int expiryDate = 30; //normally 30 days
            int usageLimit = 90;

            // When ip or community is missing, the method returns CriticalError at once, so this
            // result carries no "summary" value.
            if (no_arguments())
            {
                result.State = ResultState.CriticalError;
                return result;
            }

            try
            {
                
                String ip = Parameter["ip"];
                String community = Parameter["community"];
                if (!isParameterEmpty("expiryDate"))
                {
                    // int.Parse throws on text such as "30d". The catch below turns that into
                    // UnknownError, so getCyberoamData is never called.
                    expiryDate = int.Parse(Parameter["expiryDate"]);
                }
                if (!isParameterEmpty("services"))
                {
                    servicesList = Parameter["services"];
                }
                if (!isParameterEmpty("licences"))
                {
                    states = Parameter["licences"];
                }
                if (!isParameterEmpty("usageLimit"))
                {
                    usageLimit = int.Parse(Parameter["usageLimit"]);
                }
                
                // The helper receives the result and returns the one to use from here on. Its
                // state is what the summary records.
                result = funcs.getCyberoamData(ip, community, expiryDate, servicesList, states, usageLimit, result);
            }
            catch (Exception ex)
            {
                log4.Error("Could not initialize", ex);
                result.Message = "An unknown error occured during the initialisation of our Cyberoam check!";
                result.State = ResultState.UnknownError;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }

            // Reached both after success and after the catch, so every run that passes the
            // argument check ends with a summary holding the final state.
            ResultValue rv = new ResultValue(result.State);
            result.addValue("summary", rv);
            return result;

        }

        public Boolean no_arguments()
        {
            return isParameterEmpty("ip") || isParameterEmpty("community");
        }

        /// <summary>
        /// sets data that can be got for the templates
        /// Here:
        /// services: the service list of the snmpState
        /// licences: the licences
        /// </summary>
        /// <param name="information">can be "licences" or "services"</param>
        /// <returns></returns>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    log4.Error("Parameter ip or community empty");
                    data.setError("Please make sure you set the parameters ip and community.");
                }
                else
                {
                    String ip = Parameter["ip"];
                    String community = Parameter["community"];

                    // Only the exact, case-sensitive "services" takes this branch. Any other
                    // value, "licences" or a typo alike, falls to the licence list. A null
                    // information throws here, and the catch below reports it.
                    if (information.Equals("services"))
                    {
                        var services = funcs.getServices(ip, community);
                        if (services != null)
                        {
                            foreach (var service in services)
                            {
                                // Each service key becomes an entry, with its value converted to
                                // text.
                                data.addValue(service.Key, service.Value.ToString());
                            }

                        }
                        else
                        {
                            data.setError("no services available");
                        }

                    }
                    else
                    {
                        // The licence list is fetched without ip or community.
                        var licences = funcs.getLicencesList();
                        if (licences != null)
                        {
                            for (int i = 0; i < licences.Count; i++)
                            {
                                // Licence names are stored as keys with empty values.
                                data.addValue(licences[i], String.Empty);
                            }
                        }
                        else
                        {
                            data.setError("no licences available");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("unknown exception", ex);
                data.setError("an unknown exception has occured.");
            }
            // Always returned, because errors are reported through setError rather than thrown.
            return data;
        }
    }
}
