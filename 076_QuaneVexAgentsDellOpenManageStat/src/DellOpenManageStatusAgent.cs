/*
 * Reads three optional parameters, fills in defaults where they are absent, and passes them with a
 * starting result to DellStatusFuncs.getDellHealthInfo, whose returned result becomes the one
 * reported. Any exception on that path is logged and turns the result into an error.
 * getConfigurations offers one configuration only when an SNMP query for the global system status
 * succeeds on the local host.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.DellOpenManageStatusAgent
{
    [AgentAttribute("DellOpenManageStatusAgent", "AC3696EC-4F90-4600-BE82-10C8B80957A5", true, Author = "Jordan Miller", Version = "1.0", CreateDate = "05.06.2012", Category = "Operating System")]
    public class DellOpenManageStatusAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DellOpenManageStatusAgent));

        private DellStatusFuncs funcs = new DellStatusFuncs();
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            try
            {
                bool ignoreRedundancyFailures = false;
                if (!isParameterEmpty("ignoreRedundancyFailures"))
                {
                    // If the text is not "true" or "false" in any letter case, TryParse sets the
                    // value to false, so a malformed entry acts like an absent one.
                    _ = bool.TryParse(Parameter["ignoreRedundancyFailures"], out ignoreRedundancyFailures);
                }
                string reportLevel = "NonCritical";
                if (!isParameterEmpty("reportLevel"))
                {
                    reportLevel = Parameter["reportLevel"];
                }
                string community = "public";
                try
                {

                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                }
                catch (Exception) { }

                // The result passed in is replaced by the returned one, so anything added to it
                // depends on what getDellHealthInfo returns.
                result = funcs.getDellHealthInfo(ignoreRedundancyFailures, reportLevel, community, result);

            }
            catch (Exception e)
            {
                log4.Error("Dell Overall Health,  init", e);

                result.Message = "An unknown error occured during the initialisation of our Dell OpenManage Server Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;

            }
            // This runs after both the success and the error path, so the summary always mirrors
            // the final state, including Error.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> agentConfigurations = new List<AgentConfiguration>();
            try
            {
                // The returned value is discarded; only whether the query throws decides if the
                // configuration is offered.
                _ = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(2).getSNMPValue(System.Net.IPAddress.Parse("127.0.0.1"), DellStatusFuncs.GLOBAL_SYSTEM_STATUS);
                AgentConfiguration conf1 = new AgentConfiguration(AgentType, "Dell Overall Status", 5);
                agentConfigurations.Add(conf1);

            }
            catch(Exception e)
            {
                // After any failure of the probe, the list comes back empty.
                log4.Error("DellOpenManageStatus isInstallable" + e);
            }
            return agentConfigurations;

        }

        public override string getList(string information)
        {
            throw new NotImplementedException();
        }
    }
}
