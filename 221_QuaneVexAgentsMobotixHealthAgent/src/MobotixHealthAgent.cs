/*
 * Agent entry point that reads the ip, logLevel, username, password and checkAlarmActive
 * parameters and hands them to MobotixHealthFuncs. execute fills a Result for polling, while
 * action builds an AgentResult and reports it through either the success or the failed execute
 * event. Both paths treat a missing ip as nothing to do, and both turn any exception into an error
 * outcome instead of letting it propagate.
 */
using System;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using log4net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace QuaneVex.Agents.MobotixHealthAgent
{
    [Agent("MobotixHealthAgent", "119EE87F-9585-4250-8252-B5724DB31A3C", true, Author = "Jane Doe", Version = "1.0",
           CreateDate = "16.05.2012", Category = "Network")]
    public class MobotixHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MobotixHealthAgent));
        /// <summary>
        /// A single funcs instance serves every call on this agent, so its per-run fields, such as
        /// the URL scheme and the category slots, are shared between execute and action.
        /// </summary>
        private MobotixHealthFuncs funcs = new MobotixHealthFuncs();
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);  // create result with keybase "main"
            // Without an ip the result is marked Invalid and no request is made.
            if (this.noArgs())
            {
                result.State = ResultState.Invalid;
                return result;
            }
            try
            {
                string ip = Parameter["ip"];

                // Only "warning" widens reporting to warnings; "error", any other text or an empty
                // parameter keep the Error level.
                LogStatus minLogLevel = LogStatus.Error;
                if (!isParameterEmpty("logLevel"))
                {
                    switch (Parameter["logLevel"])
                    {
                        case "warning": minLogLevel = LogStatus.Warning;
                            break;
                        case "error": minLogLevel = LogStatus.Error;
                            break;
                        default: minLogLevel = LogStatus.Error;
                            break;
                    }
                }
                string username = Parameter["username"];
                string password = Parameter["password"];
                bool isAlarmActiveCheck = false;
                // TryParse leaves false when the parameter is absent or not a boolean, so the
                // alarm check is off unless explicitly enabled.
                bool.TryParse(Parameter["checkAlarmActive"], out isAlarmActiveCheck);
                // The helper writes into the passed result and returns it, so its values and state
                // replace the initial ones.
                result = funcs.getMobotixHealth(ip, minLogLevel, username, password, isAlarmActiveCheck, result);
            }
            catch (Exception ex)
            {
                log4.Error("Mobotix int error", ex);
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.Message = "An unknown error occured while executing our Mobotix Health check!";
            }

            // Added on every path, including after the catch, so summary always mirrors the final
            // state.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        public override void action()
        {
            if (this.noArgs())
                return;

            var returnMaterial = new AgentResult();
            var mv = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Percentage);
            try
            {
                string ip = Parameter["ip"];

                LogStatus minLogLevel = LogStatus.Error;
                if (!isParameterEmpty("logLevel"))
                {
                    switch (Parameter["logLevel"])
                    {
                        case "warning": minLogLevel = LogStatus.Warning;
                            break;
                        case "error": minLogLevel = LogStatus.Error;
                            break;
                        default: minLogLevel = LogStatus.Error;
                            break;
                    }
                }
                string username = Parameter["username"];
                string password = Parameter["password"];
                // This calls getMobobixHealth, the AgentResult variant, which checks HTTP, log and
                // temperature but not the camera info page.
                returnMaterial = funcs.getMobobixHealth(ip, minLogLevel, username, password);
            }
            catch (Exception ex)
            {
                log4.Error("MobotixHealth action", ex);
                returnMaterial.IsError = true;
                // The full exception text goes into the message so the failed event carries the
                // stack trace.
                returnMaterial.Message.AppendLine(ex.ToString());
            }

            // IsError alone chooses the event; the message and measurement values go out either
            // way.
            if (returnMaterial.IsError)
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, returnMaterial.Message.ToString(), returnMaterial.MValues));
            else
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, returnMaterial.Message.ToString(), returnMaterial.MValues));
        }

        private bool noArgs()
        {
            // Only the ip is required; username and password may be empty.
            return (isParameterEmpty("ip"));
        }

        public override string getList(string information)
        {
            // Listing is not supported by this agent; any call throws.
            throw new NotSupportedException();
        }
    }
}
