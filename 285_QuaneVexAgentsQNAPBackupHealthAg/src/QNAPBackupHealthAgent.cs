/*
 * Checks the backup health of a QNAP NAS as a monitoring agent. execute reads connection settings
 * and limits from the agent parameters, fills in defaults for optional ones, and passes them with
 * the result object to QNAPBackupFuncs, which sets the outcome. getRemoteData reads the same
 * connection settings and returns the backup jobs that QNAPBackupFuncs reports as key/value pairs,
 * or an error text. Both methods share one QNAPBackupFuncs instance, and both first call
 * no_arguments to require a host, username and password.
 */
using System;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.QNAPBackupHealthAgent{
    [QuaneVex.DataTypes.Agents.Agent("QNAPBackupHealthAgent", "2CAAAAFA-42D6-477B-B801-F732695F6BAA", true,
        Category="Backup", Author="Jane Doe", Version="6.0.0.0", CreateDate="05.10.2020")]
    public class QNAPBackupHealthAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private QNAPBackupFuncs funcs = new QNAPBackupFuncs();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(QNAPBackupHealthAgent));

        public override Result execute()
        {
            var myResult = new Result("main", 100, Guid);
            // If host, username or password is missing, the method returns at once with
            // InvalidConfiguration, so no summary value is added.
            if (no_arguments())
            {
                myResult.State = ResultState.InvalidConfiguration;
                return myResult;
            }
            try{
                var host = Parameter["host"];
                var user = Parameter["username"];
                var pass = Parameter["password"];
                var ignoreInbound = false;
                // The default is 8 days. A value that fails to parse is not caught here: it falls
                // to the outer catch and turns the whole check into a CriticalError. A bad
                // ignoreInbound value has the same effect.
                double maxDaysWithoutABackup = 8;
                if( !isParameterEmpty("maxDaysWithoutABackup") ){
                    maxDaysWithoutABackup = DoubleParser.parseDouble(Parameter["maxDaysWithoutABackup"]);
                }
                if( !isParameterEmpty("ignoreInbound") ){
                    ignoreInbound = bool.Parse(Parameter["ignoreInbound"]);
                }
                string selectedJobs = string.Empty;
                string jobMode = "positive";
                // Any exception here is swallowed, so selectedJobs stays empty and jobMode stays
                // "positive" unless each value was read.
                try
                {
                    if (!isParameterEmpty("selectedJobs"))
                    {
                        selectedJobs = Parameter["selectedJobs"];
                    }
                    if (!isParameterEmpty("jobMode"))
                    {
                        jobMode = Parameter["jobMode"];
                    }
                }
                catch (Exception)
                {

                }
                // optional parameters - if they are missing, default values will be used
                bool useHTTPS = false;
                int port = 8080;
                // A bad value is ignored. For example, port "80a" makes int.Parse throw and leaves
                // 8080. Because useHTTPS is parsed first, a bad useHTTPS value also skips reading
                // the port.
                try
                {
                    if (!isParameterEmpty("useHTTPS"))
                    {
                        useHTTPS = bool.Parse(Parameter["useHTTPS"]);
                    }
                    if (!isParameterEmpty("port"))
                    {
                        port = int.Parse(Parameter["port"]);
                    }
                }
                catch (Exception)
                {

                }               
                // The helper gets myResult and its return value replaces it, so whatever state the
                // helper sets feeds the summary below.
                myResult = funcs.getQNAPBackupHealth(host, user, pass, maxDaysWithoutABackup, selectedJobs, jobMode, ignoreInbound, port, useHTTPS, myResult);
            } catch(Exception e){
                log4.Debug("SynologyNASBackupAgent - inititialisation failed", e);
                myResult.addValue("unknownInitErr", new ResultValue(ResultState.CriticalError));
                myResult.State = ResultState.CriticalError;
                myResult.Message = "--Error: An unknown error has occured during the initialisation of our Synology NAS backup check!";
            }
            // Every path past the configuration check, including the catch path, adds a summary
            // value that mirrors the final state.
            myResult.addValue("summary", new ResultValue(myResult.State));
            return myResult;
        }

        public bool no_arguments()
        {
            return (isParameterEmpty("host") || isParameterEmpty("username") || isParameterEmpty("password"));
        }

        public override QuaneVex.DataTypes.Agents.RemoteData getRemoteData(string information)
        {
            QuaneVex.DataTypes.Agents.RemoteData remoteData = new QuaneVex.DataTypes.Agents.RemoteData();
            try 
            {
                if (no_arguments())
                {
                    remoteData.setError("Please fill out all required parameters!");
                }
                else
                {
                    var host = Parameter["host"];
                    var user = Parameter["username"];
                    var pass = Parameter["password"];
                    var ignoreInbound = false;
                    // Unlike useHTTPS and port, a bad ignoreInbound value here is not caught
                    // locally: it reaches the outer catch and gives the generic error message.
                    if (!isParameterEmpty("ignoreInbound"))
                    {
                        ignoreInbound = bool.Parse(Parameter["ignoreInbound"]);
                    }
                    // optional parameters
                    bool useHTTPS = false;
                    int port = 8080;
                    try
                    {
                        if (!isParameterEmpty("useHTTPS"))
                        {
                            useHTTPS = bool.Parse(Parameter["useHTTPS"]);
                        }
                        if (!isParameterEmpty("port"))
                        {
                            port = int.Parse(Parameter["port"]);
                        }
                    }
                    catch (Exception)
                    {

                    }
                    var data = funcs.getJobsForRemoteData(host, user, pass, ignoreInbound, port, useHTTPS);

                    // An empty job collection is reported as an error, not as an empty list.
                    if (data.Count == 0)
                    {
                        remoteData.setError("No jobs found!");
                    }
                    else
                    {
                        // Each job entry is copied with its own key and value into the remote
                        // data.
                        foreach(var e in data)
                        {
                            remoteData.addValue(e.Key, e.Value);
                        }
                    }
                }
            } catch(Exception e){
                log4.Debug("QNAPNasBackup, remote data failed", e);
                remoteData.setError("Unknown error while receiving job data!");
            }
            return remoteData;    
        }
    }
}
