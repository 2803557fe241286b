/*
 * Agent entry point that reads the user's parameters, chooses plain or cloud connection mode, and
 * hands the collection work to a StarfaceTKFuncs instance. execute fills thresholds and selections
 * with defaults or parameter values, returns Ignore when required parameters are missing, and
 * otherwise passes everything to getStarfaceTKStatus before appending a summary value that mirrors
 * the final state. getRemoteData answers the "peers", "sip" and "modules" lookups with the same
 * connection settings and copies the returned key-value pairs into a RemoteData. Both methods
 * repeat the same cloud-flag and connection-parameter reading and share only the funcs instance.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using Newtonsoft.Json;

namespace QuaneVex.Agents.StarfaceStatusAgent
{
    [Agent("StarfaceStatusAgent", "4A1CD48D-786E-4345-B0EC-0E30C6E74F86", true, Author = "Jane Doe", Version = "1.0.511.0", CreateDate = "04.07.2017", Category = "Network")]
    public class StarfaceStatusAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(StarfaceStatusAgent));
        /// <summary>
        /// One helper instance per agent object, used by both execute and getRemoteData.
        /// </summary>
        private StarfaceTKFuncs funcs = new StarfaceTKFuncs();

        /// <summary>
        /// Executes the agent.
        /// </summary>
        /// <returns>Result</returns>
        public override Result execute()
        { 
            // Starting result handed to getStarfaceTKStatus, whose return value replaces it.
            Result res = new Result("main", 102, this.Guid);
            bool isCloudAPI = false;

            //Check if cloud API is used (it's optional)
            try
            {
                if (!this.isParameterEmpty("isCloudAPI"))
                {
                    // TryParse leaves isCloudAPI false when the text is not a boolean, so plain
                    // mode is the fallback.
                    bool.TryParse(this.Parameter["isCloudAPI"], out isCloudAPI);
                }
            }
            catch(Exception ex)
            {
                log4.Debug("Could not set isCloudAPI", ex);
            }

            log4.Debug("Ist Cloud? -> " + isCloudAPI.ToString());
            // Cloud mode needs ip, username, password and instance, while plain mode needs only
            // ip. A missing one returns Ignore before the summary value is added.
            if (isCloudAPI)
            {
                if (no_arguments_cloud())
                {
                    res.State = ResultState.Ignore;
                    return res;
                }
            }
            else
            {
                if (no_arguments())
                {
                    res.State = ResultState.Ignore;
                    return res;
                }
            }

            //set some variables with standard values
            try
            {
                string sipIP = this.Parameter["ip"];
                // Default port; a non-numeric "port" parameter makes TryParse set it to 0.
                int sipPort = 6556;

                if (!this.isParameterEmpty("port"))
                {
                    Int32.TryParse(this.Parameter["port"], out sipPort);
                }

                if (isCloudAPI == true)
                {
                    // Cloud mode always uses 443 and overrides any configured port.
                    sipPort = 443; //needed because of how this api works
                }

                //CloudAPI specific
                string sipUsername = string.Empty;
                string sipPassword = string.Empty;
                string sipInstance = string.Empty;
                // The client secret is optional in cloud mode and stays empty when not given.
                string sipSecret = string.Empty;


                if (isCloudAPI)
                {
                    sipUsername = this.Parameter["username"];
                    sipPassword = this.Parameter["password"];
                    sipInstance = this.Parameter["instance"];
                }

                if (isCloudAPI)
                {
                    //might be empty!
                    if (!this.isParameterEmpty("clientSecret"))
                    {
                        sipSecret = this.Parameter["clientSecret"];
                    }
                }

                int diskUsage = 90;
                int cpuUsage = 90;
                // Threshold defaults of 90. As with the port, a non-numeric parameter makes
                // TryParse set the value to 0.
                int ramUsage = 90;

                bool calcUsageDirect = false;
                string peers = string.Empty;
                string providers = string.Empty;
                int maxBlackListedHosts = 0;
                // -1 is passed on unchanged when maxPeerLatency is not set.
                int maxPeerLatency = -1;
                bool alertAllBackups = false;
                string modules = string.Empty;

                // -1 is passed on unchanged when alertDaysSinceLastBackup is not set.
                int alertDaysSinceLastBackup = -1;

                int alertUpdateSeverity = 0;

                if (!this.isParameterEmpty("maxDiskUsage"))
                {
                    Int32.TryParse(this.Parameter["maxDiskUsage"], out diskUsage);
                }

                if (!this.isParameterEmpty("maxCPUUsage"))
                {
                    Int32.TryParse(this.Parameter["maxCPUUsage"], out cpuUsage);
                }

                if (!this.isParameterEmpty("maxRAMUsage"))
                {
                    Int32.TryParse(this.Parameter["maxRAMUsage"], out ramUsage);
                }

                if (!this.isParameterEmpty("calcUsageDirect"))
                {
                    bool.TryParse(this.Parameter["calcUsageDirect"], out calcUsageDirect);
                }

                if (!this.isParameterEmpty("selectedPeers"))
                {
                    peers = this.Parameter["selectedPeers"];
                }

                if (!this.isParameterEmpty("selectedProviders"))
                {
                    providers = this.Parameter["selectedProviders"];
                }

                if (!this.isParameterEmpty("maxBlacklistedHosts"))
                {
                    // int.Parse throws on non-numeric text, which the catch below turns into a
                    // Critical result with the "unknownInitErr" value; the same applies to the
                    // other int.Parse calls.
                    maxBlackListedHosts = int.Parse(this.Parameter["maxBlacklistedHosts"]);
                }

                if (!this.isParameterEmpty("maxPeerLatency"))
                {
                    maxPeerLatency = int.Parse(this.Parameter["maxPeerLatency"]);
                }

                if (!this.isParameterEmpty("alertAllBackups"))
                {
                    bool.TryParse(this.Parameter["alertAllBackups"], out alertAllBackups);
                }

                if (!this.isParameterEmpty("selectedModules"))
                {
                    modules = this.Parameter["selectedModules"];
                }

                if (!this.isParameterEmpty("alertDaysSinceLastBackup"))
                {
                    alertDaysSinceLastBackup = int.Parse(this.Parameter["alertDaysSinceLastBackup"]);
                }

                if (!this.isParameterEmpty("alertUpdateSeverity"))
                {
                    alertUpdateSeverity = int.Parse(this.Parameter["alertUpdateSeverity"]);
                }

                // Logs the port after the cloud override, so it shows the value actually passed to
                // getStarfaceTKStatus.
                log4.Debug("used port -> " + sipPort);

                //Get results
                res = funcs.getStarfaceTKStatus(sipIP, sipPort, sipUsername, sipPassword, sipInstance, sipSecret, diskUsage, cpuUsage, ramUsage, maxBlackListedHosts, peers, maxPeerLatency, providers, alertAllBackups, modules, alertDaysSinceLastBackup, alertUpdateSeverity, calcUsageDirect, res);
            }
            catch(Exception ex)
            {
                log4.Error("Starface, execute", ex);
                // Any failure while reading parameters or collecting status becomes Critical with
                // a fixed message instead of propagating.
                res.State = ResultState.Critical;
                res.Message = "An unknown error occured during the initialisation of our Starface status check";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // Added on every path that gets past the parameter check, copying whatever state the
            // result ended with.
            res.addValue("summary", new ResultValue(res.State));

            log4.Debug("RAW RESULT " + Environment.NewLine + res.ToString());

            return res;
        }

     
        /// <summary>
        /// Checks, if no parameter arguments were passed by the user
        /// </summary>
        /// <returns></returns>
        private bool no_arguments()
        {
            // Plain mode needs only the ip parameter.
            return this.isParameterEmpty("ip");
        }

        private bool no_arguments_cloud()
        {
            // Cloud mode also needs username, password and instance; clientSecret is not required.
            return this.isParameterEmpty("ip") || this.isParameterEmpty("username") || this.isParameterEmpty("password") || this.isParameterEmpty("instance");
        }



        public override RemoteData getRemoteData(string information)
        {
            RemoteData rd = new RemoteData(75 * 1000);

            try
            {
                bool isCloudAPI = false;

                //ist cloud?
                try
                {
                    if (!this.isParameterEmpty("isCloudAPI"))
                    {
                        bool.TryParse(this.Parameter["isCloudAPI"], out isCloudAPI);
                    }
                }
                catch(Exception ex)
                {
                    log4.Debug("Could not set isCloudAPI", ex);
                }

                log4.Debug("Is cloud? -> " + isCloudAPI.ToString());
                // Set to true when required parameters are missing, and the query below is then
                // skipped.
                bool canBeExecued = false;

                if (isCloudAPI)
                {
                    if (no_arguments_cloud())
                    {
                        rd.setError("Please fill out host,username,password and instance first");
                        canBeExecued = true;
                    }
                }
                else
                {
                    if (no_arguments())
                    {
                        rd.setError("Please fill out ip first");
                        canBeExecued = true;
                    }
                }

                if (!canBeExecued) //check if user filled out needed parameter
                {
                    //set some variables with standard values
                    //normal API
                    string sipIP = this.Parameter["ip"];
                    int sipPort = 6556;

                    if (!this.isParameterEmpty("port"))
                    {
                        Int32.TryParse(this.Parameter["port"], out sipPort);
                    }

                    if (isCloudAPI == true)
                    {
                        sipPort = 443; //needed because of how this API works
                    }

                    //CloudAPI specific
                    string sipUsername = string.Empty;
                    string sipPassword = string.Empty;
                    string sipInstance = string.Empty;
                    string sipSecret = string.Empty;

                    if (isCloudAPI)
                    {
                        sipUsername = this.Parameter["username"];
                        sipPassword = this.Parameter["password"];
                        sipInstance = this.Parameter["instance"];
                    }

                    if (isCloudAPI)
                    {

                        if (!this.isParameterEmpty("clientSecret"))
                        {
                            sipSecret = this.Parameter["clientSecret"];
                        }
                    }

                    Dictionary<string, string> values = new Dictionary<string, string>();

                    log4.Debug("Is really cloud? -> " + isCloudAPI.ToString());
                    log4.Debug("Used Port -> " + sipPort);
                    log4.Debug("Which query -> " + information);

                    //start timer for request
                    Stopwatch sw = new Stopwatch();

                    // Any other information value leaves values empty and the stopwatch at zero,
                    // which produces the "No data found!" error.
                    switch (information)
                    {
                        case "peers":
                            sw.Start();
                            values = funcs.getSFPeers(sipIP, sipPort, sipUsername, sipPassword, sipInstance, sipSecret);
                            sw.Stop();
                            break;
                        case "sip":
                            sw.Start();
                            values = funcs.getSFSIPProviders(sipIP, sipPort, sipUsername, sipPassword, sipInstance, sipSecret);
                            sw.Stop();
                            break;
                        case "modules":
                            sw.Start();
                            values = funcs.getSFInternalModules(sipIP, sipPort, sipUsername, sipPassword, sipInstance, sipSecret);
                            sw.Stop();
                            break;
                    }

                    //stop timer and write result
                    TimeSpan ts = sw.Elapsed;

                    log4.Debug("Call for " + information + " took " + ts.TotalSeconds.ToString() + " seconds");

                    // An empty dictionary is reported as an error rather than as an empty
                    // successful answer.
                    if (values.Count == 0)
                    {
                        rd.setError("No data found!");
                    }
                    else
                    {
                        foreach (KeyValuePair<string, string> pair in values)
                        {
                            rd.addValue(pair.Key, pair.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Starface TK, getRemoteData", ex);
                // The exception message is returned to the caller as the error text, while the
                // full exception goes only to the debug log.
                rd.setError(ex.Message);
            }

            return rd;
        }
    }
}
