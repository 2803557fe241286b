/*
 * Runs a Hyper-V cluster resource check: execute reads the selection parameters, passes them to a
 * HyperVClusterResourceFuncs instance and adds a summary value that mirrors the returned state.
 * getRemoteData copies that instance's key/value pairs into a RemoteData with lowercased keys.
 * HyperVClusterResourceFuncs builds a text report, parses the raw VM and volume lists and calls
 * getHyperVClusterResourceFromPowerShell with a fixed PowerShell4 shell type, possibly a second
 * time. It then stores the report as the result message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuaneVex.DataTypes.Agents;
using log4net;
using Newtonsoft.Json;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.HyperVClusterResourceStatusAgent;
using log4net.Config;
using QuaneVex.Agents.Helpers.Windows.Server;
using QuaneVex.Agent;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.PowerShell;
namespace QuaneVex.Agents.HyperVClusterResourceStatusAgent
{
    [AgentAttribute("HyperVClusterResourceStatusAgent", "DFAA25BE-D40D-4C9E-9823-77C807E9397B", true, Author = "Alex Sample", Version = "1.0.511.0", CreateDate = "01.03.2017", Category = "virtual")]
    public class HyperVClusterResourceStatusAgent : GenericAgent
    {
        private HyperVClusterResourceFuncs funcs = new HyperVClusterResourceFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HyperVClusterResourceStatusAgent));
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            try
            {
                // Without a selected cluster node there is nothing to check, so the result goes
                // back with state other and, because of this early return, without the summary
                // value.
                if (no_args())
                {
                    result.State = ResultState.other;
                    return result;
                }

                string VMParam = string.Empty;
                string CNParam = string.Empty;
                // The volume selection is optional and stays an empty string when not given,
                // whereas selectedVMs is read without an emptiness check.
                string CSVRawParam = string.Empty;

                VMParam = this.Parameter["selectedVMs"];
                CNParam = this.Parameter["selectedCnRAW"];
                if(!isParameterEmpty("selectedCsvRAW"))
                    CSVRawParam = this.Parameter["selectedCsvRAW"];

                result = funcs.getHyperVClusterResourceInfo(VMParam,CNParam,CSVRawParam, this.Guid, this.ContainerLink, result);
            }
            catch (Exception exceptionRunTime)
            {
                // A failure here, such as reading a parameter, marks the result as error with a
                // fixed message and an unknownInitErr value, then falls through so the summary
                // still gets added.
                log4.Error("HyperVCluster execute", exceptionRunTime);
                result.State = ResultState.error;
                result.Message = "An unknown error occured during the initialisation of our cluster storage resource check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
            }
            ResultValue summaryValue = new ResultValue(result.State);
            result.addValue("summary", summaryValue);
            return result;
        }
        /// <summary>
        /// True only when selectedCnRAW is empty; the other parameters have no effect on it.
        /// </summary>
        private bool no_args()
        { 
            if (isParameterEmpty("selectedCnRAW"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();
            try
            {
                // Keys are lowercased before storing, and pairs added before an exception stay in
                // remoteData alongside the error.
                foreach (KeyValuePair<string, string> prop in funcs.getRemoteData(this.Guid, information, this.ContainerLink))
                {
                    remoteData.addValue(prop.Key.ToLower(), prop.Value);
                }
            }
            catch (Exception getException)
            {
                log4.Error("HyperVClusterResourceStatus  getRemoteData", getException);
                remoteData.setError(getException.Message.ToString());
            }
            return remoteData;
        }
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> Configurationen = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // Offers a single configuration only when server feature id 268 is present; any
                // exception, including one from that lookup, is swallowed and yields an empty
                // list.
                if (ServerFeatures.HasServerFeatureById(268))
                {
                    Configurationen.Add(new QuaneVex.Agent.AgentConfiguration(this.AgentType, "Hyper V Cluster Resource Status", 5));
                }
             }
            catch(Exception)
            {
            }
            return Configurationen;
        }
    }
    public partial class HyperVClusterResourceFuncs
    {
        private StringBuilder oldMessage = new StringBuilder();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HyperVClusterResourceStatusAgent));
		/// <summary>
		/// getHyperVClusterResourceInfo resets neither counter, so values set during one call
		/// remain on this instance for the next.
		/// </summary>
		private int emptyCount;
		private int problemCount;

        public Result getHyperVClusterResourceInfo(string selectedVMsRaw, string selectedCN, string selectedCSVRaw, string agentGuid, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
        {
            // A fresh builder per call keeps earlier reports out of this one, and the header lines
            // always head the message, even on failure.
            oldMessage = new StringBuilder();
			oldMessage.AppendLine("Hyper V Cluster Resource Overview");		
			oldMessage.AppendLine("------------------------------------------------------");
            try
            {
                ShellType shellType = ShellType.PowerShell4;

				List<string> selectedVMsParsed = OCCRemoteListParser.parseRemoteList(selectedVMsRaw);
				List<string> selectedCsvParsed = OCCRemoteListParser.parseRemoteList(selectedCSVRaw);

				result = getHyperVClusterResourceFromPowerShell(selectedVMsParsed, selectedCN, selectedCsvParsed, agentGuid, link, shellType, result);
                // The query repeats once, with identical arguments and the first pass's result,
                // only when problemCount is exactly 1 afterwards.
                if (problemCount == 1) 
				{
					result = getHyperVClusterResourceFromPowerShell(selectedVMsParsed, selectedCN, selectedCsvParsed, agentGuid, link, shellType, result);
				}
            }
            catch (Exception exceptionRunTimePS)
            {
                log4.Error("Hyper V Cluster Resource Status funcs v2, main error", exceptionRunTimePS);
                oldMessage.AppendLine("Unknown error occured while executing our Hyper V cluster resource check!");
                result.State = ResultState.error;
                result.addValue("unknownErr", new ResultValue(ResultState.error));
            }
            // Overwrites any message already on result with the whole report, on success and
            // failure alike.
            result.Message = oldMessage.ToString();
            return result;
        }
    }
}
