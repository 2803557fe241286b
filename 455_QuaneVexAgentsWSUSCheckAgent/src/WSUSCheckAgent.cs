/*
 * Runs a WSUS health check as an agent. execute reads the category list and error threshold from
 * parameters, chooses between two health routines by the reported OS version string, and returns
 * their result with a summary value added. getTestNames splits the category parameter, and
 * getConfigurations offers one default configuration only when the host is detected as a WSUS
 * server. Exceptions during the check become an Unknown state instead of propagating.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.PowerShell.API;

#endregion

namespace QuaneVex.Agents.WSUSCheckAgent {
    [Agent("WSUSCheckAgent",
        "FAFA18AC-734F-4c67-9599-AE01C9FE197C",
        true,
        Author = "Alex Example",
        Version = "1.0",
        CreateDate = "07.06.2011",
        Category = "Operating System"
    )]
    public class WSUSCheckAgent : GenericAgent {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof (WSUSCheckAgent));
        /// <summary>
        /// Separator between category names in CheckCategory, so "A|,|B" yields two names.
        /// </summary>
        private const string SPLIT_STRING = "|,|";

        private WSUSFuncs funcs = new WSUSFuncs();

        /// <summary>
        ///     The main method which will be executed by the Agent-Worker-Process.
        /// </summary>
        /// <returns>The result of this executed Agent (OK, WARN, CRIT, UNKNOWN).</returns>
        public override Result execute() {
            Result result = new Result("main", 100, Guid);
            ResultValue value;
            try {
                // Default list when CheckCategory is empty, matching the "0" setting offered by
                // getConfigurations.
                List<string> names = new List<string> { "0" };

                if (!isParameterEmpty("CheckCategory")) names = getTestNames(Parameter["CheckCategory"]);

                int errorCount = 30;
                // A value that fails to parse leaves errorCount at 0, not 30, because TryParse
                // zeroes its out argument on failure.
                if (!isParameterEmpty("errorCount")) int.TryParse(Parameter["errorCount"], out errorCount);

                bool oldWsus = true;
                
                string osName = new OSInformation().getOSVersionString(false);
                
                // Only these two exact strings take the newer routine, which also gets
                // ContainerLink and Guid; any other string uses the older one.
                if (osName == "Windows Server 2012 R2" || osName == "Windows Server 2012") {
                    result = funcs.getWSUSHealthNew(names, oldWsus, errorCount, ContainerLink, Guid, result);
                }
                else result = funcs.getWSUSHealth(names, oldWsus, errorCount, result);

            } catch (Exception e) {
                log4.Error("WSUS main", e);
                result.State = ResultState.Unknown;
                result.Message = $"Could not initalize WSUS Server check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
            }
            // Added after the try/catch, so the summary reflects the final state on both paths.
            value = new ResultValue(result.State);
            result.addValue("summary", value);
            return result;
        }

        public List<string> getTestNames(string raw) {
            string[] names;

            // Without the separator the whole string is one name; with it, empty pieces are
            // dropped, so "A|,||,|B" gives A and B.
            if (raw.Contains(SPLIT_STRING))
                names = raw.Split(new[] { SPLIT_STRING },
                    StringSplitOptions.RemoveEmptyEntries);
            else
                names = new[] { raw };

            return new List<string>(names);
        }

        public override string getList(string information) {
            throw new NotImplementedException();
        }

        public override List<AgentConfiguration> getConfigurations() {
            List<AgentConfiguration> ret = new List<AgentConfiguration>();

            try {
                if (QuaneVex.Agent.Common.DetectFunctions.DetectFunctions.isWSUS()) {
                    QuaneVex.Agent.AgentConfiguration agentConfiguration = new QuaneVex.Agent.AgentConfiguration(AgentType, "Wsus Check", 5);
                    agentConfiguration.addSetting("CheckCategory", "0");

                    ret.Add(agentConfiguration);
                }
            }
            catch (Exception e) {
                log4.Error("WsusCheckAgent  isInstallable " + e);
            }
            // Empty when detection is false or throws.
            return ret;
        }
    }
}
