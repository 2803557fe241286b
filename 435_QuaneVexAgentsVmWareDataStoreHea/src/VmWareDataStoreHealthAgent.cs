/*
 * Agent entry points for the datastore check. execute reads the parameters, qualifies the user
 * with a domain and parses maxUsage and checkState. It then delegates to the shared
 * DataStoreHealthFuncs instance and adds a "summary" value that mirrors the final state.
 * getRemoteData needs only connection parameters and returns the server's datastores, keyed by
 * name and id, for selection. getConfigurations proposes one configuration per detected datastore
 * when vCenter or PowerCLI is found.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Utilities;
using System.Net;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agents.Helpers.Windows;

namespace QuaneVex.Agents.VmWareDataStoreHealthAgent
{
    [AgentAttribute("VmWareDataStoreHealthAgent", "B540F6EE-24E0-4D0C-84F0-0B7EFA1EB849", true,Author="Alex Sample",Version="1.0",CreateDate="26.02.2014", Category="Network")]
    public class VmWareDataStoreHealthAgent : GenericAgent
    {

        /// <summary>
        /// A single instance serves every call, so its empty-result counter carries over from one
        /// execution to the next.
        /// </summary>
        private DataStoreHealthFuncs funcs = new DataStoreHealthFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VmWareDataStoreHealthAgent));
        public override Result execute()
        {

            Result result = new Result("main", 100, Guid);

            // When any of the five required parameters is empty, the method returns
            // NOT_INITIALIZED before the summary value is added.
            if (no_args())
            {
                result.State = ResultState.NOT_INITIALIZED;
                return result;
            }
            try
            {
                int maxUsage = 90;

                string server = Parameter["server"];
                string user = Parameter["user"];
                string password = Parameter["password"];
                string domain = string.Empty;
                try
                {
                    if (!isParameterEmpty("domain"))
                    {
                        domain = Parameter["domain"];
                    }
                    string[] fusr = OSTools.getUserInfoFromUserandDomainSetting(user, domain);
                    user = fusr[0];
                    domain = fusr[1];
                    if (!String.IsNullOrEmpty(domain))
                    {
                        user = domain + "\\" + user;

                    }
                }
                catch (Exception) { }
                string dsName = Parameter["dsName"];

                // maxUsage is required by no_args; text that is not a number keeps the default
                // of 90.
                if (!int.TryParse(Parameter["maxUsage"], out maxUsage))
                {
                    maxUsage = 90;
                }

                // Text that is not a boolean throws in bool.Parse; the exception is ignored and
                // checkState stays false.
                bool checkState = false;
                try
                {
                    if (!isParameterEmpty("checkState"))
                    {
                        checkState = bool.Parse(Parameter["checkState"]);
                    }
                }catch(Exception){}

                result = funcs.getDatastoreHealth(server, user, password, dsName, maxUsage, checkState, Guid,Interval,ContainerLink, result);

            }
            catch (Exception ex)
            {
                log4.Error("VmWare Datastore Health execute", ex);
                result.State = ResultState.ERROR;
                // This message replaces whatever text the datastore check had already produced.
                result.Message = "Initalization of VmWare Health check has failed";
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                
            }
            // Added on every path after the parameter check, including the error path above.
            ResultValue isError = new ResultValue(result.State);
            result.addValue("summary",isError);
            return result;
        }

        public override RemoteData getRemoteData(string information, string messageId)
        {

            RemoteData rmtD = new RemoteData(600000);
            try
            {
                // The message is acknowledged before the parameters are checked, so a request with
                // missing parameters is acknowledged too.
                ContainerLink.ackMessageProcessing(messageId, Guid, rmtD);
                if (no_args_list())
                {
                    rmtD.setError("Not all required params entered");
                }
                else
                {

                    string server = Parameter["server"];
                    string user = Parameter["user"];
                    string password = Parameter["password"];
                    string domain = string.Empty;
                    try
                    {
                        if (!isParameterEmpty("domain"))
                        {
                            domain = Parameter["domain"];
                        }
                        string[] fusr = OSTools.getUserInfoFromUserandDomainSetting(user, domain);
                        user = fusr[0];
                        domain = fusr[1];
                        if (!String.IsNullOrEmpty(domain))
                        {
                            user = domain + "\\" + user;

                        }
                    }
                    catch (Exception) { }


                    // Each key has the form "name||id" and can later serve as dsName, which
                    // getDataFromScript splits again on "||".
                    foreach (KeyValuePair<string, string> kvp in funcs.getAvailableDatastores(server, user, password, Guid, ContainerLink))
                    {
                        rmtD.addValue(kvp.Key, kvp.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes the error text, either the script's error text or
                // the generic one from getAvailableDatastores.
                rmtD.setError(ex.Message);
                
            }
            // Called on every path, including after an error.
            rmtD.finished();
            return rmtD;
        }




        private bool no_args()
        {

            return isParameterEmpty("server") ||
                    isParameterEmpty("user") ||
                    isParameterEmpty("password") ||
                    isParameterEmpty("dsName")||
                    isParameterEmpty("maxUsage");

        }

        /// <summary>
        /// Listing datastores needs only the connection parameters, not dsName or maxUsage.
        /// </summary>
        private bool no_args_list()
        {

            return isParameterEmpty("server") ||
                    isParameterEmpty("user") ||
                    isParameterEmpty("password");

        }

        /// <summary>
        /// Builds one configuration per datastore name found in the vCenter database, using the
        /// first IPv4 address of the local host as server and "90" as maxUsage. When no names are
        /// found, a single configuration with only maxUsage is returned. An exception is logged,
        /// and the configurations built so far are returned.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {

            List<QuaneVex.Agent.AgentConfiguration> list = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                if (DetectFunctions.hasVCenterInstalled() || DetectFunctions.isPowerCLIInstalled())
                {
                    List<string> dataStores = DetectFunctions.getDataStoreFromVCenterDB();

                    if (dataStores.Count > 0)
                    {
                        foreach (string dataS in dataStores)
                        {
                            log4.Debug("DS : " + dataS);
                            log4.Debug("IP used: " + NetworkTools.getFirstIPv4(Dns.GetHostName()).ToString());

                            QuaneVex.Agent.AgentConfiguration agc = new QuaneVex.Agent.AgentConfiguration(AgentType,"Datastore " + dataS + " Usage (for VMware PowerCLI)", 5);
                            agc.addSetting("dsName", dataS);
                            agc.addSetting("server", NetworkTools.getFirstIPv4(Dns.GetHostName()).ToString());
                            agc.addSetting("maxUsage", "90");
                            list.Add(agc);
                        }

                    }
                    else
                    {
                        QuaneVex.Agent.AgentConfiguration agc = new QuaneVex.Agent.AgentConfiguration(AgentType,"Datastore Usage (for VMware PowerCLI)", 5);
                        agc.addSetting("maxUsage", "90");
                        list.Add(agc);
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("VmWare Host DataStore, isInstallable", ex);                
            }

            return list;

        }

    }
}
