/*
 * Reads the agent's parameters, checks that the required ones are set, and passes them to
 * VmWareVmHealthFuncs, either to check one VM's health (execute) or to list the VMs a server
 * offers (getRemoteData). In both paths the user name is first joined with its domain when one
 * resolves. execute always ends by adding a "summary" value that mirrors the final result state.
 * getConfigurations offers this agent only on machines where PowerCLI or vCenter is detected.
 */
using log4net;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.VmWareVMHealthAgent
{
    [Agent("VmWareVMHealthAgent", "18B32D38-9184-4AA5-B60E-E1635DC0F921", true, Author = "Alex Example", Version = "1.0", CreateDate = "18.02.2014", Category = "Network")]
    public class VmWareVMHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VmWareVMHealthAgent));

        /// <summary>
        /// One helper instance lives as long as the agent, so its message buffer and its count of
        /// empty results carry over from one execute call to the next.
        /// </summary>
        private VmWareVmHealthFuncs funcs = new VmWareVmHealthFuncs();

        public override Result execute()
        {

            // The result is created before the parameter check so that the early return still
            // carries the agent Guid. That early return comes before the "summary" value is added.
            Result result = new Result("main", 100, Guid);

            if(no_args())
            {
                result.State = ResultState.IsMissingInformation;
                return result;
            }

            try
            {
                string server = Parameter["server"];
                string username = Parameter["user"];
                string password = Parameter["password"];
                string domain = string.Empty;
                try
                {
                    if(!isParameterEmpty("domain")) domain = Parameter["domain"];
                    string[] fqDN = OSTools.getUserInfoFromUserandDomainSetting(username, domain);
                    username = fqDN[0];
                    domain = fqDN[1];
                    if(!string.IsNullOrEmpty(domain)) username = domain + "\\" + username;
                }
                catch(Exception) {}
                string vm = Parameter["vm"];
                bool ignorePowerDown = true;
                // The default is to ignore the power state. bool.TryParse sets its out value to
                // false when it fails, so an unparsable value such as "abc" turns the power check
                // on.
                if(!isParameterEmpty("ignorePowerState")) bool.TryParse(Parameter["ignorePowerState"], out ignorePowerDown);
                string reportLevel = "yellow";
                // The level is later compared exactly against "yellow", so "Yellow" or any other
                // text makes a yellow VM status count as OK.
                if(!isParameterEmpty("reportLevel")) reportLevel = Parameter["reportLevel"];

                //Diverse Subfunktion
                result = funcs.getVMHealth(server, username, password, vm, ignorePowerDown, reportLevel, Guid, Interval, ContainerLink, result);
            }
            catch(Exception ex)
            {
                log4.Error("VmWare VM Health execute", ex);
                result.State = ResultState.ExecutionFailed;
                result.Message = "Initalization of VmWare Health check has failed";
                result.addValue("unknownErr", new ResultValue(ResultState.ExecutionFailed));
            }
            // Runs on both the success path and the failure path, so the summary always reflects
            // the state at the very end.
            ResultValue sum = new ResultValue(result.State);
            result.addValue("summary", sum);
            return result;
        }

        public override RemoteData getRemoteData(string information, string messageId)
        {
            // 10 * 60 * 1000 is 600,000 milliseconds, i.e. ten minutes.
            RemoteData data = new RemoteData(10 * 60 * 1000);
            try
            {
                // The message is acknowledged before any work starts. Errors further on are
                // reported through the same data object.
                ContainerLink.ackMessageProcessing(messageId, Guid, data);

                // Listing VMs needs no "vm" parameter, which is why it uses the shorter check.
                if(no_args_list())
                {
                    data.setError("Not all required params entered");
                }
                else
                {
                    string server = Parameter["server"];
                    string username = Parameter["user"];
                    string password = Parameter["password"];
                    string domain = string.Empty;
                    try
                    {
                        if(!isParameterEmpty("domain")) domain = Parameter["domain"];
                        string[] fqDN = OSTools.getUserInfoFromUserandDomainSetting(username, domain);
                        username = fqDN[0];
                        domain = fqDN[1];
                        if(!string.IsNullOrEmpty(domain)) username = domain + "\\" + username;
                    }
                    catch(Exception) {}

                    // Each key has the form "name|-|id" and each value is the VM's power state. A
                    // key chosen from this list is what later arrives as the "vm" parameter and is
                    // split again by getDataFromScript.
                    Dictionary<string, string> vmList = funcs.getAvailableVMs(server, username, password, Guid, ContainerLink);
                    foreach(KeyValuePair<string, string> singleVM in vmList)
                    {
                        data.addValue(singleVM.Key, singleVM.Value);
                    }
                }
            }catch(Exception ex)
            {
                // The text of any exception from getAvailableVMs ends up here, including the
                // requirement error messages it rethrows.
                data.setError(ex.Message);
            }

            data.finished();

            return data;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> liste = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                // A detection exception is swallowed, so that case returns an empty list and the
                // agent is not offered.
                if(DetectFunctions.isPowerCLIInstalled() || DetectFunctions.hasVCenterInstalled())
                {
                    QuaneVex.Agent.AgentConfiguration agentConfig = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "VM Health (for VMware PowerCLI)", 5);
                    liste.Add(agentConfig);
                }
            }
            catch(Exception) {}

            return liste;
        }


        #region variables chek

        private bool no_args()
        {
            return isParameterEmpty("server") || isParameterEmpty("user") || isParameterEmpty("password") || isParameterEmpty("vm");
        }

        private bool no_args_list()
        {
            return isParameterEmpty("server") || isParameterEmpty("user") || isParameterEmpty("password");
        }

        #endregion

    }
}
