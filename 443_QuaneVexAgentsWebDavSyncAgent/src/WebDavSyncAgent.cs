/*
 * Agent entry point: checks the required parameters and opens a sensor DB keyed by agent type name
 * and Guid. It then hands the check to one WebDAVFuncs instance held across runs and appends a
 * "summary" value that mirrors the final state.
 */
using System;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.Sensor;

namespace QuaneVex.Agents.WebDavSyncAgent
{
    [AgentAttribute("WebDavSyncAgent","71F2D0D0-3A18-4E44-9DFE-F6FDC7237BC2", true, Author = "Example Author",Version="1.0",CreateDate="07.10.2014",Category="Operating System")]
    public class WebDavSyncAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(WebDavSyncAgent));

        /// <summary>
        /// A single instance is kept for the agent's lifetime; getWebDAVSyncInfo resets its fields
        /// on each call.
        /// </summary>
        private WebDAVFuncs funcs = new WebDAVFuncs();
        private SensorDB db;

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            // A missing server, username, password or localPath returns Error at once, with no
            // summary value.
            if (no_arguments())
            {
                result.State = ResultState.Error;
                return result;
            }

            try
            {
                string server = Parameter["server"];
                string username = Parameter["username"];
                string password = Parameter["password"];
                string basepath = string.Empty;
                // basepath is optional; when it is empty, the client's BasePath is not set.
                if (!isParameterEmpty("basepath"))
                {
                    basepath = Parameter["basepath"];
                }
                string localWebDavDir = Parameter["localPath"];

                db = new SensorDB(this.GetType().Name, Guid);

                // Interval is treated as minutes by getWebDAVSyncInfo, which multiplies it by
                // 60000.
                result = funcs.getWebDAVSyncInfo(server, username, password, basepath, localWebDavDir, Interval, db, result);
            }
            catch (Exception ex)
            {
                log4.Error("WebDavSync Agent execute", ex);
                result.State = ResultState.Critical;
                result.Message = "WebDavSync health initalisation failed";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // The summary reflects the final state on both the normal path and the exception path.
            ResultValue resultValue = new ResultValue(result.State);
            result.addValue("summary", resultValue);

            return result;
        }
        private Boolean no_arguments()
        {
            return isParameterEmpty("server") || isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("localPath");
        }
    }
}
