/*
 * Runs an Informix database health check for the agent and, on request, lists the server's
 * database spaces. execute first checks that host, server, userID and password are all set. It
 * then reads optional thresholds over built-in defaults and passes everything to
 * InformixDBFuncs.getInformixDBHealth, which fills in and returns the Result. getRemoteData reuses
 * the same connection settings to ask the shared InformixDBFuncs instance for dbspaces and copies
 * them into RemoteData. Both methods turn a thrown exception into an error response instead of
 * letting it escape.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;
using System;
using System.Reflection;
using QuaneVex.Agents.Helpers;
using System.Collections.Generic;

namespace QuaneVex.Agents.InformixDBHealthAgent
{
    [Agent("InformixDBHealthAgent", "01FF70AB-7BE3-45B9-9DD5-EFF4FD8501D9", true,
                Author = "Alex Example", Version = "6.0.0.0",
                CreateDate = "15.04.2021", Category = "Network")]
    public class InformixDBHealthAgent : GenericAgent
    {
        /// <summary>
        /// Logger shared by every instance and named after this class; it records failures in both
        /// methods and the debug dump of each result.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One helper per agent instance, used by both execute and getRemoteData.
        /// </summary>
        private InformixDBFuncs funcs = new InformixDBFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            // Without the four required connection parameters no check is attempted; this early
            // return also skips the summary value added at the end.
            if (this.no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                //get mandatory parameters
                string host = this.Parameter["host"];
                string server = this.Parameter["server"];
                // Not configurable: both methods pass the fixed name sysmaster to the helper as
                // epHost.
                string epHost = "sysmaster";
                string uid = this.Parameter["userID"];
                string pwd = this.Parameter["password"];
                string sdkPath = "C:\\Program Files\\IBM Informix Client-SDK\\bin";
                string srvcname = "9088";
                int minChunkFreePerc = 15;
                int maxSessWaits = 5;
                int minPercLogFree = 50;
                int maxSessions = -1;
                int maxTableExtents = 30;
                string ignoredDbSpaces = string.Empty;
                int maxDaysSinceLastBackup = -1;
                if (!this.isParameterEmpty("sdkPath"))
                    sdkPath = this.Parameter["sdkPath"];
                if (!this.isParameterEmpty("service"))
                    srvcname = this.Parameter["service"];
                if (!this.isParameterEmpty("minChunkFreePerc"))
                    minChunkFreePerc = int.Parse(this.Parameter["minChunkFreePerc"]);
                if (!this.isParameterEmpty("maxSessWaits"))
                    maxSessWaits = int.Parse(this.Parameter["maxSessWaits"]);
                if (!this.isParameterEmpty("minPercLogFree"))
                    minPercLogFree = int.Parse(this.Parameter["minPercLogFree"]);
                if (!this.isParameterEmpty("maxSessions"))
                    maxSessions = int.Parse(this.Parameter["maxSessions"]);
                if (!this.isParameterEmpty("maxTableExtents"))
                    maxTableExtents = int.Parse(this.Parameter["maxTableExtents"]);
                if (!this.isParameterEmpty("ignoredDbSpaces"))
                    ignoredDbSpaces = this.Parameter["ignoredDbSpaces"];
                if (!this.isParameterEmpty("maxDaysSinceLastBackup"))
                    maxDaysSinceLastBackup = int.Parse(this.Parameter["maxDaysSinceLastBackup"]);

                // The helper receives the prepared Result and its return value replaces it, so the
                // helper's state decides the summary.
                result = funcs.getInformixDBHealth(host, server, srvcname, uid, pwd,
                            epHost, sdkPath, minChunkFreePerc, maxSessWaits,
                            minPercLogFree, maxSessions, maxTableExtents, ignoredDbSpaces,
                            maxDaysSinceLastBackup, result);
            }
            catch (Exception e)
            {
                log4.Error("Informix DB execute", e);
                result.State = ResultState.Error;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our Informix DB agent!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // Reached after success or after the catch, so summary shows Error when parsing or the
            // check failed.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("RSM: " + result.ToString());
            return result;
        }
        public override RemoteData getRemoteData(string information)
        {
            RemoteData Data = new RemoteData();
            try
            {
                //get mandatory parameters
                string host = this.Parameter["host"];
                string server = this.Parameter["server"];
                string epHost = "sysmaster";
                string uid = this.Parameter["userID"];
                string pwd = this.Parameter["password"];
                string sdkPath = "C:\\Program Files\\IBM Informix Client-SDK\\bin";
                string srvcname = "9088";
                if (!this.isParameterEmpty("sdkPath"))
                    sdkPath = this.Parameter["sdkPath"];
                if (!this.isParameterEmpty("service"))
                    srvcname = this.Parameter["service"];

                // Only connection settings are read here; none of the threshold parameters affect
                // the dbspace list.
                var dbSpaces = funcs.getDatabaseSpaces(host, server, srvcname, uid, pwd, epHost, sdkPath);
                // An empty list is reported as an error rather than as empty data.
                if (dbSpaces.Count == 0)
                    Data.setError("No dbspaces found!!");
                else
                {
                    foreach(KeyValuePair<string, string> iv in dbSpaces)
                        Data.addValue(iv.Key, iv.Value);
                }
            }
            catch (Exception e)
            {
                log4.Debug("RemoteData, exception", e);
                Data.setError("Failed to receive remote data");
            }
            return Data;
        }
        private bool no_arguments()
        {
            // True as soon as any one of the four is empty.
            return (this.isParameterEmpty("host") ||
                this.isParameterEmpty("server") ||
                this.isParameterEmpty("userID") ||
                this.isParameterEmpty("password"));
        }
    }
}
