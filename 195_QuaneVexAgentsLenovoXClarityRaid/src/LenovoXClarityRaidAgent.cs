/*
 * Runs the Lenovo XClarity RAID check as an agent. execute reads the ip, username, password and
 * optional reportLevel parameters and passes them, with a fresh Result, to
 * LenovoXClarityRaidFuncs.getLenovoXClarityRaidStatus. It then adds a "summary" value that mirrors
 * the final state.
 */
using QuaneVex.DataTypes.Agents;
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace QuaneVex.Agents.LenovoXClarityRaidAgent
{
    [AgentAttribute("LenovoXClarityRaidAgent", "0D604786-844B-4F7F-8A13-5F7BEC9937AC", true, Author = "Alex Example", Version = "6.0.4.0", CreateDate = "02.01.2020", Category = "Storage")]
    public class LenovoXClarityRaidAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private LenovoXClarityRaidFuncs funcs = new LenovoXClarityRaidFuncs();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(LenovoXClarityRaidAgent));

        public override Result execute()
        {
            // The result is created before the parameter check, so the early Unknown return still
            // carries this agent's Guid.
            Result result = new Result("main", 101, this.Guid);

            // If any required parameter is missing, the check ends as Unknown with no network call
            // and no "summary" value.
            if (no_args())
            {
                result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                return result;
            }

            try
            {
                string LENOVO_XCR_IP = this.Parameter["ip"];
                string LENOVO_XCR_USERNAME = this.Parameter["username"];
                string LENOVO_XCR_PASSWORD = this.Parameter["password"];
                // The default "Warning" makes a Warning health count as an error. Any other
                // supplied level leaves only Critical and N/A as errors.
                string LENOVO_XCR_REPORT_LEVEL = "Warning";

                if (!isParameterEmpty("reportLevel"))
                {
                    LENOVO_XCR_REPORT_LEVEL = this.Parameter["reportLevel"];
                }

                result = funcs.getLenovoXClarityRaidStatus(LENOVO_XCR_IP, LENOVO_XCR_USERNAME, LENOVO_XCR_PASSWORD, LENOVO_XCR_REPORT_LEVEL, result);
            }
            catch (Exception ex)
            {
                log4.Error("Lenovo XClarity RAID exec", ex);
                result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                result.Message = "An unknown error has occured during our Lenovo XClarity Raid check!";
                result.addValue("unknownInitErr", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
            }

            // This runs after the try/catch, so the summary takes either the state set by the
            // check or the Error set in the catch.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public bool no_args()
        {
            // True when any of ip, username or password is empty; reportLevel is not required.
            return isParameterEmpty("ip") || isParameterEmpty("username") || isParameterEmpty("password");
        }
    }
}
