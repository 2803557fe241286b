/*
 * Runs a server hardware health check and reports it to the agent framework in two forms. Both
 * execute and action read the same five boolean ignore flags from Parameter and pass them to one
 * shared IntelServerHealthFuncs instance. execute returns a Result carrying a summary value, while
 * action fires a success or failed event. getConfigurations offers a configuration only when the
 * host is detected as a matching server, and no_arguments checks whether any of the flags is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Events;

namespace QuaneVex.Agents.IntelServerHealthAgent
{
    [Agent("IntelServerHealthAgent", "839FDB8F-CECF-4d02-A504-6DD027770E07", true, Author = "Alex Sample",
    Version = "1.0.0.420",
    CreateDate = "11.09.2012",
    Category = "Hardware")]
    public class IntelServerHealthAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(IntelServerHealthAgent));
        /// <summary>
        /// Shared by execute and action; it holds the logic that actually reads the health data.
        /// </summary>
        private IntelServerHealthFuncs funcs = new IntelServerHealthFuncs();


        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 100, Guid);
            try
            {
                // bool.Parse accepts only true or false, in any letter case. Any other text or a
                // null value throws, lands in the catch below and marks the run Critical.
                bool ignoreChassisStatus = bool.Parse(Parameter["ignoreChassisStatus"]);
                bool ignorePowerStatus = bool.Parse(Parameter["ignorePowerStatus"]);
                bool ignoreTemperatureStatus = bool.Parse(Parameter["ignoreTemperatureStatus"]);
                bool ignoreProcessorStatus = bool.Parse(Parameter["ignoreProcessorStatus"]);
                bool ignoreMemoryStatus = bool.Parse(Parameter["ignoreMemoryStatus"]);

                // The Result built above is passed in and is replaced by whatever the call
                // returns.
                result = funcs.getServerHealthInfoV2(ignoreChassisStatus, ignorePowerStatus, ignoreTemperatureStatus,ignoreMemoryStatus ,ignoreProcessorStatus, result);
            }
            catch (Exception ex)
            {
                log4.Error("IntelServerHealthAgent, execute", ex);
                result.State = ResultState.Critical;
                result.Message = "Could not read Intel Server status";
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }
            
            // Added after the try/catch so the summary is present on both paths and mirrors the
            // final state, e.g. Critical after a parse failure.
            ResultValue summary = new ResultValue(result.State);

            result.addValue("summary", summary);
            return result;
        }

        public override void action()
        {
            AgentResult ar = new AgentResult();
            try
            {
                bool ignoreChassisStatus = bool.Parse(Parameter["ignoreChassisStatus"]);
                bool ignorePowerStatus = bool.Parse(Parameter["ignorePowerStatus"]);
                bool ignoreTemperatureStatus = bool.Parse(Parameter["ignoreTemperatureStatus"]);
                bool ignoreProcessorStatus = bool.Parse(Parameter["ignoreProcessorStatus"]);
                bool ignoreMemoryStatus = bool.Parse(Parameter["ignoreMemoryStatus"]);

                // If this throws, ar keeps the empty AgentResult made above, so the catch only has
                // to set IsError and append a message.
                ar = funcs.getServerHealthInfo(ignoreChassisStatus, ignorePowerStatus, ignoreTemperatureStatus, ignoreMemoryStatus, ignoreProcessorStatus);
            }
            catch (Exception ex)
            {
                log4.Error("IntelServerHealthAgent, main", ex);
                ar.IsError = true;
                ar.Message.AppendLine("Could not read Intel Server status");
            }

            // IsError alone picks which event fires; the accumulated message text is sent either
            // way.
            if (ar.IsError)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, ar.Message.ToString()));
            }
            else
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, ar.Message.ToString()));
            }
        }

        public bool no_arguments()
        {
            // Returns true when any one of the five flags is empty, so a single missing flag is
            // enough. Without these flags, execute and action would fail in bool.Parse.
            return isParameterEmpty("ignoreChassisStatus") ||
                   isParameterEmpty("ignorePowerStatus") ||
                   isParameterEmpty("ignoreTemperatureStatus") ||
                   isParameterEmpty("ignoreProcessorStatus") ||
                   isParameterEmpty("ignoreMemoryStatus");
        }

        public override string getList(string information)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the configurations.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> result = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // On hosts not detected as matching servers, the list stays empty.
                if (QuaneVex.Agent.Common.DetectFunctions.DetectFunctions.isIntelServer())
                {
                    QuaneVex.Agent.AgentConfiguration configuration = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "Intel Server Health", 5);
                    result.Add(configuration);
                }
            }
            catch (Exception e)
            {
                // Detection errors are logged only at Debug level and still yield the empty list.
                log4.Debug("INtel Server Health detection", e);
            }
            return result;
        }
    }
}
