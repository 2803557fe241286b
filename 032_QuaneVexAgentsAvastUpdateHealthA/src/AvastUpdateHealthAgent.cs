/*
 * Runs an Avast update health check: four optional integer parameters, each falling back to a
 * default when empty, are passed with a fresh main result to the helper, whose returned result
 * becomes the agent's result. Any exception while parsing or in the helper sets the result to
 * Error and records an initialisation error value. A summary value copying the final state is then
 * added before returning.
 */
using System;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.DirectoryServices;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Utilities;


namespace QuaneVex.Agents.AvastUpdateHealthAgent
{
    [Agent ("AvastUpdateHealthAgent",
        "063168C9-E7A8-4781-8472-45F649C10867", true, Author = "Jane Example", Version = "1.0.421.0", CreateDate = "01.07.2015", Category = "Network")]
    public class AvastUpdateHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AvastUpdateHealthAgent));
        private AvastUpdateHealthAgentFuncs funcs = new AvastUpdateHealthAgentFuncs();
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            // Defaults are 30 licence days, 100 percent failed and one day each for client and
            // server.
            int maxDaysLicence = 30;
            int percentFailed = 100;
            int daysClient = 1;
            int daysServer = 1;
            try
            {
                if (!isParameterEmpty("maxDaysLicence"))
                {
                    // int.Parse throws on text such as "abc"; the catch then reports Error instead
                    // of running the helper.
                    maxDaysLicence = int.Parse(Parameter["maxDaysLicence"]);
                }
                if (!isParameterEmpty("daysClient"))
                {
                    daysClient = int.Parse(Parameter["daysClient"]);
                }
                if (!isParameterEmpty("daysServer"))
                {
                    daysServer = int.Parse(Parameter["daysServer"]);
                }
                if (!isParameterEmpty("percentFailed"))
                {
                    percentFailed = int.Parse(Parameter["percentFailed"]);
                }
                // The helper takes the result and returns one, which replaces the local result.
                result = funcs.getAvastInformation(maxDaysLicence, percentFailed, daysClient, daysServer, result);
            }
            catch (Exception ex)
            {
                log4.Error("Could not initialize: ", ex);
                result.Message = "An unknown error has occured during the initialisation of our Avast Update Health check! Please zip the QuaneVex log files and send them to our support" + Environment.NewLine;
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }
            // Added after the catch, so the summary also carries an Error state.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);
            return result;
        }
        public override RemoteData getRemoteData(string information)
        {
            // Returns an empty object whatever information string is passed.
            return new RemoteData();
        }
    }
}
