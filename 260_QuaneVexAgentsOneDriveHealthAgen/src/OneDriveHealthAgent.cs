using log4net;
using QuaneVex.DataTypes.Agents;
using System;
using System.Reflection.Emit;

namespace QuaneVex.Agents.OneDriveHealthAgent
{
    /// <summary>
    /// The very basic version of the agent to get the mutable llists
    /// </summary>
    [AgentAttribute("OneDriveHealthAgent", "5331B3A8-DD14-4897-B8DC-B877ED91F3A8", true,
    Author = "Jane Doe",
    Version = "1.0.0.367",
    CreateDate = "25.03.2026",
    Category = "Network")]
    public class OneDriveHealthAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(OneDriveHealthAgent));

        OneDriveHealthFuncs funcs = new OneDriveHealthFuncs();

        /// <summary>
        /// Automatically called when the cyle allows to spawn this job.
        /// You can see the execution protocoll under the log4Net default output.
        /// </summary>
        /// <returns> Dependend </returns>
        public override Result execute()
        {
            // The Guid comes from the base agent; the same Result is passed in and filled by
            // getOneDriveHealth.
            Result result = new Result("main", 100, Guid);

            try
            {
                // Default folder name under the logs root when no parameter is given.
                string chosenAccount = "business1";
                if (!isParameterEmpty("chosenAccount")) //does not necessarily need to be given
                {
                    chosenAccount = Parameter["chosenAccount"];
                }
                string testpath = string.Empty;
                if (!isParameterEmpty("testpath"))
                {
                    testpath = Parameter["testpath"];
                }
                int hours = 24;
                if (!isParameterEmpty("hours"))
                {
                    // int.Parse throws on a non-numeric value; that is caught below as an init
                    // error and no check runs.
                    hours = int.Parse(Parameter["hours"]);
                }

                // getOneDriveHealth catches its own failures, so this catch covers mainly
                // parameter reading.
                result = funcs.getOneDriveHealth(chosenAccount, testpath, hours, result);
            }
            catch (Exception ex)
            {
                log4.Error("OneDriveHealthAgent unknownInit", ex);
                result.Message = "Unknown error occured while initialisating the One Drive Health check!";
                result.State = ResultState.error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
            }

            // Added after all checks so the summary carries the final overall state, including
            // init errors.
            ResultValue prcOVVal = new ResultValue(result.State);
            result.addValue("summary", prcOVVal);
            log4.Debug("Test RSM Onerive data: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Writes data back to the plugin during a RemoteCall invokation.
        /// You just need to change the return value of the generated body.
        /// </summary>
        /// <param name="information">The parameters as sequence of strings</param>
        /// <returns>The resulting response data</returns>
        public override RemoteData getRemoteData(string information)
        {
            // Remote calls get an empty response.
            return new RemoteData();
        }
    }
}
