/*
 * Runs a Nextcloud health check for the QuaneVex agent host. execute reads and validates the agent
 * parameters, then passes them to NextCloudFuncs.getNextCloud, which fetches the serverinfo app's
 * JSON over HTTPS and turns it into ResultValue entries and a text message. The isVirtual
 * parameter picks the access mode: credentials placed in the URL and sent as Basic authorization,
 * or an NC-Token header. The JSON is evaluated in separate blocks for server status and updates,
 * CPU, space, memory and swap, and active users. Each block has its own try/catch, so a missing
 * JSON section stops only that block, and the collected lines become Result.Message.
 */
using System;
using System.Web;
using System.Text;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using log4net;
using log4net.Appender;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;

namespace QuaneVex.Agents.NextCloudHealthAgent
{
    /// <summary>
    /// Our QuaneVex Agent for a NextCloud Check
    /// </summary>
    [Agent("NextCloudHealthAgent", "6152048A-7E4C-4F2E-A6AF-28154BFEEA5A", true, Author = "Alex Example", Version = "6.0.0.0", CreateDate = "26.11.2019", Category = "Network")]
    public class NextCloudHealthAgent : GenericAgent
	{


		#region Logging

		/// <summary>
		/// writes to the log file
		/// </summary>
		private static readonly ILog log4 = LogManager.GetLogger(typeof(NextCloudHealthAgent));


		#endregion

		/// <summary>
		/// Default percentage limits for CPU, memory and swap. Each applies when its parameter is
		/// empty, and a measured value must be strictly greater than the limit to count as an
		/// error.
		/// </summary>
		private const int DEFAULT_CPU_MAX_USAGE = 90;
		private const int DEFAULT_MEM_MAX_USAGE = 90;
		private const int DEFAULT_SWAP_MAX_USAGE = 90;

		/// <summary>
		/// One NextCloudFuncs instance is reused for every execute call. It holds only readonly URL
		/// templates, so nothing carries over between checks.
		/// </summary>
		private NextCloudFuncs funcs = new NextCloudFuncs();
		/// <summary>
		/// This is our main method to execute our Nextcloud check
		/// </summary>
		public override Result execute()
        {

            // This object is handed to getNextCloud, which mutates it and returns the same
            // instance. Its state and values therefore build up across both methods.
            Result result = new Result("main", 101, this.Guid);
            // Username and password stay empty in token mode. The token request path never reads
            // them.
            string username = string.Empty;
            string password = string.Empty;

            try
            {
                bool isVirtual = false;
                // A value other than "true" or "false" makes bool.Parse throw. The outer catch
                // turns that into an ERROR with unknownInitErr.
                if(!isParameterEmpty("isVirtual"))
                {
                    isVirtual = bool.Parse(Parameter["isVirtual"]);

                }

                
                if (!isVirtual)
                {
                    // Credential mode needs username, password and cloudHost. If any is missing,
                    // the check returns UNKNOWN at once, and this early return skips the summary
                    // value added after the try block.
                    if (no_arguments())
                    {
                        result.State = ResultState.UNKNOWN;
                        return result;
                    }

                    username = Parameter["username"];
                    password = Parameter["password"];
                }
                else
                {
                    // Token mode needs ncToken and cloudHost instead. This early return also skips
                    // the summary value.
                    if (no_argumentsVirtual())
                    {
                        result.State = ResultState.UNKNOWN;
                        return result;
                    }
                }

                string cloudHost = Parameter["cloudHost"];
                // ncToken is read in both modes, but only the token request sends it.
                string ncToken = string.Empty;
                if (!isParameterEmpty("ncToken"))
                {
                    ncToken = Parameter["ncToken"];
                }

                int cpuMaxUsage = DEFAULT_CPU_MAX_USAGE; 
                if (!isParameterEmpty("cpuMax"))
                {
                    // int.Parse throws on a non-numeric value, for example "90%". That ends in the
                    // unknownInitErr branch and no request is made. The same holds for memMax and
                    // swapMax.
                    cpuMaxUsage = int.Parse(Parameter["cpuMax"]);
                }

                int memMaxUsage = DEFAULT_MEM_MAX_USAGE;
                if (!isParameterEmpty("memMax"))
                {
                    memMaxUsage = int.Parse(Parameter["memMax"]);
                }

                int swapMaxUsage = DEFAULT_SWAP_MAX_USAGE;
                if (!isParameterEmpty("swapMax"))
                {
                    swapMaxUsage = int.Parse(Parameter["swapMax"]);
                }

                
                // The threshold is either "value|unit", parsed by GenericUnit's string
                // constructor, or a plain number taken as gigabytes. The default contains '|', so
                // it follows the string path.
                string spaceThresRaw = "-1|GB";
                if (!isParameterEmpty("spaceThresh"))
                {
                    spaceThresRaw = Parameter["spaceThresh"];
                }

                bool alertUpdates = false;
                if (!isParameterEmpty("alertUpdates"))
                {
                    alertUpdates = bool.Parse(Parameter["alertUpdates"]);
                }


                // The return value is the same result object passed in. Assigning it keeps the
                // code correct if getNextCloud ever returns a new instance.
                result = funcs.getNextCloud(username, password, cloudHost, cpuMaxUsage, memMaxUsage, swapMaxUsage, spaceThresRaw, alertUpdates, ncToken, isVirtual, result);
            }
            catch (Exception ex)
            {
                // Only failures while reading parameters reach this catch. getNextCloud catches
                // its own errors and returns them as ERROR states.
                log4.Error("NextCloudHealth Agent, execute", ex);
                result.Message = "Unknown error occured while initalizing our NextCloudHealth Agent!";
                result.State = ResultState.ERROR;
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }
            // Added after the try/catch, so summary mirrors the final state on both the success
            // and the exception path, though not on the UNKNOWN early returns.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("result: " + result);
            return result;
        }


        /// <summary>
        /// Validates if all arguments are given
        /// </summary>
        /// <returns></returns>
        public bool no_arguments()
        {
            // True if any credential-mode parameter is empty. ncToken is not required here.
            return (isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("cloudHost"));
        }

        public bool no_argumentsVirtual()
        {
            // Parameter check for token mode. True if the token or the host is empty.
            return (isParameterEmpty("ncToken") ||  isParameterEmpty("cloudHost"));
        }

        /// <summary>
        ///  Returns the configurations of this Agent
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            // Adds no agent-specific configuration entries. The base list is returned as is.
            List<AgentConfiguration> erg = base.getConfigurations();

            return erg;

        }




    }

    /// <summary>
    /// Does the HTTP work and the JSON evaluation for the agent. It uses the agent's logger type,
    /// so its log lines share that logger's name and configuration.
    /// </summary>
    public class NextCloudFuncs
    {
        #region Logging

        /// <summary>
        /// writes to the log file
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NextCloudHealthAgent));


        #endregion
        #region Vars
        /// <summary>
        /// our API Request for the Nextcloud Server Info App
        /// </summary>
        private readonly string API_URL = "https://{0}:{1}@{2}/ocs/v2.php/apps/serverinfo/api/v1/info?skipApps=false&format=json";
        /// <summary>
        /// Token variant of the serverinfo URL. It takes only the host as {0}, and authentication
        /// goes through the NC-Token header instead of URL userinfo.
        /// </summary>
        private readonly string API_URLWithToken = "https://{0}/ocs/v2.php/apps/serverinfo/api/v1/info?skipApps=false&format=json";

        /// <summary>
        /// our API Request for setting the Nextcloud cron job
        /// </summary>
        private readonly string CRON_URL = "https://{0}:{1}@{2}/cron.php/";
        private readonly string CRON_URLWithToken = "https://{0}/cron.php/";


        #endregion

        #region Nextcloud Serverinfo App


        /// <summary>
        /// Gets the Nextcloud result of our API request
        /// result differents wether it is a virtual machine 
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="cloudHost"></param>
        /// <param name="cpuMaxUsage"></param>
        /// <param name="memMaxUsage"></param>
        /// <param name="swapMaxUsage"></param>
        /// <param name="rawValue"></param>
        /// <param name="alertUpdates">true or false, whether updates will set the result state to an error or not</param>
        /// <param name="ncToken"></param>
        /// <param name="isVirtual"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public Result getNextCloud(string username, string password, string cloudHost, int cpuMaxUsage, int memMaxUsage, int swapMaxUsage, string rawValue, bool alertUpdates,string ncToken, bool isVirtual, Result result)
        {
            // Lines are collected from every block, including failed ones, and written to
            // result.Message once at the end.
            StringBuilder sb_message = new StringBuilder();
            sb_message.AppendLine("Nextcloud Health Overview");
            sb_message.AppendLine("--------------------------------------");
            try
            {

                //get our json result
                string jsonResult = string.Empty;
                try
                {
                    if(cloudHost.Contains("https://"))
                    {
                        cloudHost = cloudHost.Replace("https://", "");
                    }
                    // Overload resolution picks the request mode. Four arguments use Basic
                    // credentials, and three use the token header.
                    if (!isVirtual)
                    {
                        jsonResult = getCloudAPIResult(username, password, cloudHost,API_URL);
                    }
                    else
                    {
                        jsonResult = getCloudAPIResult(cloudHost, ncToken,API_URLWithToken);
                    }
                    // The request helpers return "" for any WebException other than a timeout,
                    // such as an HTTP 401 or 404 status, and "timeout" for a timeout. Both count
                    // here as no connection.
                    if (jsonResult.Equals("") || jsonResult.Equals("timeout"))
                    {
                        log4.Debug("Json result is empty");
                        sb_message.AppendLine("--ERROR: No connection established");
                        result.addValue("noCon", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }



                }
                catch (Exception ex)
                {
                    // Exceptions the helpers don't catch, such as an invalid URI built from a bad
                    // host, land here and are reported the same way as an empty response.
                    sb_message.AppendLine("--ERROR: No connection established");

                    log4.Debug("No connection established", ex);
                    result.addValue("noCon", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;

                }
                // Evaluation runs only while the state is still SUCCESS. Any connection failure
                // above has set ERROR and skips parsing entirely.
                if (result.State == ResultState.SUCCESS)
                {
                    

                    GenericUnit spaceThresh = null;
                    if (rawValue.Contains("|"))
                    {
                        // If the threshold text can't be parsed, the exception goes to the
                        // outermost catch and yields unknownErr.
                        spaceThresh = new GenericUnit(rawValue.ToString());
                    }
                    else
                    {
                        // A plain number such as "50" becomes a 50 GB threshold. Non-numeric text
                        // throws and ends in the unknownErr branch.
                        spaceThresh = new GenericUnit(Int64.Parse(rawValue), MeasurementUnit.GigaByte);
                    }

                    // Parsing sits outside the block try/catches. A non-JSON body, such as an HTML
                    // page, is reported as unknownErr rather than noSrvInfo.
                    JObject resultJObj = JObject.Parse(jsonResult);
                    

                    try
                    {
                        log4.Debug("jason Result "+resultJObj.ToString());
                        // A missing key makes the indexer return null, so the next index throws
                        // NullReferenceException. The catch then reports noSrvInfo, and no srvInfo
                        // value is added.
                        string metaMessage = resultJObj["ocs"]["meta"]["message"].ToString();
                        string metaStatusCode = resultJObj["ocs"]["meta"]["statuscode"].ToString();
                        string metaStatus = resultJObj["ocs"]["meta"]["status"].ToString();
                        string cloudVers = resultJObj["ocs"]["data"]["nextcloud"]["system"]["version"].ToString();
                        int updates = 0;
                        // If the update count is missing or not numeric, updates stays 0. That is
                        // an error only when alertUpdates is set.
                        try
                        {
                             updates = int.Parse(resultJObj["ocs"]["data"]["nextcloud"]["system"]["apps"]["num_updates_available"].ToString());

                        }
                        catch (Exception)
                        {
                            if (alertUpdates)
                            {
                                result.State = ResultState.ERROR;
                                ResultValue v_UpdErr = new ResultValue(ResultState.ERROR);
                                sb_message.AppendLine("---ERROR: Updates couldnt found");
                                result.addValue("update", v_UpdErr);
                            }
                        }

                        // Collects the status check and the restart check into srvInfo's
                        // summaryState. Either one being false also forces the overall ERROR.
                        bool metaState = true;


                        ResultValue metaStateResultVals = new ResultValue(ResultState.INFO);

                        // The comparison ignores case, so "OK" and "ok" both pass. Any other
                        // status logs the server's message as well.
                        if (metaStatus.ToLower().Equals("ok"))
                        {
                           sb_message.AppendLine("--OK: Nextcloud update state is " + metaStatus);
                        }
                        else
                        {
                            metaState = false;
                            sb_message.AppendLine("--Error: Nextcloud update state is " + metaStatus);
                            sb_message.AppendLine("-----Message: " + metaMessage);
                            result.State = ResultState.ERROR;
                        }

                        // App details and the restart flag are read only when the count is above
                        // zero. With no updates, srvInfo carries no restart values.
                        if (updates > 0)
                        {
                            //apps
                            JObject updateObj = JObject.Parse(resultJObj["ocs"]["data"]["nextcloud"]["system"]["apps"]["app_updates"].ToString());

                            // Each pending app update becomes an INFO sub-value with its JSON key
                            // as name and its value text as version.
                            ResultValue sub_updatesOoVar = new ResultValue(ResultState.ERROR);
                            List<ResultValue> updates_oo_subs = new List<ResultValue>();
                            foreach (KeyValuePair<string, JToken> app in updateObj)
                            {
                                ResultValue sub_updatesOobVar1 = new ResultValue(ResultState.INFO);
                                sub_updatesOobVar1.addValue("name", app.Key);
                                sub_updatesOobVar1.addValue("version", app.Value.ToString());
                                updates_oo_subs.Add(sub_updatesOobVar1);
                            }

                            // Reading this path throws if the opcache section is missing. That
                            // abandons the whole srvInfo block even though updates were found.
                            bool restartPending = resultJObj["ocs"]["data"]["server"]["php"]["opcache"]["restart_pending"].ToString() == "true";
                            if (restartPending)
                            {
                                metaStateResultVals.addValue("restartStr",  "true");
                                metaStateResultVals.addValue("restart", ResultState.ERROR);
                                metaState = false;
                                sb_message.AppendLine("--ERROR: Restart is pending");
                            }
                            else
                            {
                                metaStateResultVals.addValue("restartStr", "false");
                                metaStateResultVals.addValue("restart", ResultState.SUCCESS);
                                sb_message.AppendLine("--OK: Restart is not pending");
                            }

                            // If app_updates is empty while the count is positive, no update value
                            // and no update message are added.
                            if (updates_oo_subs.Count > 0)
                            {
                                ResultValue updateOOVal = null;
                                // alertUpdates decides whether pending updates fail the check
                                // (ERROR) or are only reported (INFO).
                                if (alertUpdates)
                                {
                                    updateOOVal = new ResultValue(ResultState.ERROR);
                                    result.State = ResultState.ERROR;
                                    sb_message.AppendLine("---ERROR: Updates found");
                                }
                                else
                                {
                                    updateOOVal = new ResultValue(ResultState.INFO);
                                    sb_message.AppendLine("---INFO: Updates found");
                                }
                                updates_oo_subs.ForEach((items) =>
                                {
                                    updateOOVal.addValue("items", items);
                                });
                                // cnt is the number of listed app entries, which may differ from
                                // num_updates_available.
                                updateOOVal.addValue("cnt", updates_oo_subs.Count);

                                result.addValue("update", updateOOVal);
                            }
                        }
                        // summaryState is ERROR if the status was not ok or a restart is pending.
                        // It is computed before the raw status fields are attached.
                        if (metaState)
                        {
                            metaStateResultVals.addValue("summaryState",ResultState.SUCCESS);
                        }
                        else
                        {
                            metaStateResultVals.addValue("summaryState", ResultState.ERROR);
                            result.State = ResultState.ERROR;
                        }
                        metaStateResultVals.addValue("statusMsg", metaMessage);
                        metaStateResultVals.addValue("statusCode",  metaStatusCode);
                        metaStateResultVals.addValue("statusStr", metaStatus);
                        metaStateResultVals.addValue("cloudVers", cloudVers);
                        metaStateResultVals.addValue("updates", updates);
                        result.addValue("srvInfo", metaStateResultVals);
                       
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Cant read meta state",ex);
                        result.addValue("noSrvInfo", new ResultValue(ResultState.ERROR));
                        // Performance and user blocks still run after this. They read the same
                        // parsed JSON independently.
                        result.State = ResultState.ERROR;

                    }



                    //   performance stats
                    try
                    {

                        // Becomes true if CPU, space, memory or swap exceeds its limit. It sets
                        // the overall ERROR once, at the end of the block.
                        bool perfCheckSum = false;
                        ResultValue perfInfo = new ResultValue(ResultState.INFO);

                        // Takes the second entry of the cpuload array and scales it to a
                        // percentage. Math.Round rounds half to even, so 0.456 gives 46 and 0.125
                        // gives 12.
                        int cpuLoad = (int)Math.Round(double.Parse((resultJObj["ocs"]["data"]["nextcloud"]["system"]["cpuload"] as JArray)[1].ToString()) * 100, 0);
                        perfInfo.addValue("cpuLoad", cpuLoad);
                        if (cpuLoad > cpuMaxUsage)
                        {
                            perfCheckSum = true;
                            sb_message.AppendLine("--ERROR: CPU usage is (" + cpuLoad.ToString() + "%)");
                            perfInfo.addValue("cpuLoadState", ResultState.ERROR);
                        }
                        else
                        {
                            sb_message.AppendLine("--OK: CPU usage is (" + cpuLoad.ToString() + "%)");
                            perfInfo.addValue("cpuLoadState", ResultState.SUCCESS);
                        }

                        //setting space threshold
                        Int64 freeSpaceGB = Int64.Parse(resultJObj["ocs"]["data"]["nextcloud"]["system"]["freespace"].ToString());
                        string spaceUnit = "GBytes";
                        if (spaceThresh != null)
                        {
                            MeasurementUnit mUnit = spaceThresh.Unit;
                            spaceUnit = spaceThresh.UnitAsString;
                        }


                        GenericUnit freeSpaceGeneric = new GenericUnit(freeSpaceGB, MeasurementUnit.Byte);
                        // Both sides are compared in bytes, and equal values pass. With a
                        // threshold of "50", for example, 60000000000 free bytes pass.
                        if (freeSpaceGeneric.getAsByte() >= spaceThresh.getAsByte())
                        {
                            perfInfo.addValue("spaceState", ResultState.SUCCESS);
                            sb_message.AppendLine("--OK: Free Space is enough: " + freeSpaceGeneric.getAsCustom(spaceThresh.Unit).ToString() + " " + spaceThresh.UnitAsString);
                        }
                        else
                        {
                            perfInfo.addValue("spaceState", ResultState.ERROR);
                            perfCheckSum = true;
                            result.State = ResultState.ERROR;
                            sb_message.AppendLine("--ERROR: Free Space is not enough:  " + freeSpaceGeneric.getAsCustom(spaceThresh.Unit).ToString() + " " + spaceThresh.UnitAsString);
                        }
                        // Despite the key name, the value is expressed in the threshold's unit,
                        // not necessarily gigabytes.
                        perfInfo.addValue("spaceGB", freeSpaceGeneric.getAsCustom(spaceThresh.Unit));
                        perfInfo.addValue("spaceUnit", spaceUnit);

                        //memdata
                        double memTotalBytes = double.Parse(resultJObj["ocs"]["data"]["nextcloud"]["system"]["mem_total"].ToString());
                        double memFreeBytes = double.Parse(resultJObj["ocs"]["data"]["nextcloud"]["system"]["mem_free"].ToString());
                        // Both figures are divided by 1024², so a mem_total of 8388608 gives 8.0
                        // and a mem_free of 2097152 gives 2.0.
                        double memTotalGB = Math.Round(memTotalBytes / (1024.0 * 1024.0), 2);
                        double memFreeGB = Math.Round(memFreeBytes / (1024.0 * 1024.0), 2);
                        // This value is the free share, not the used share. In the example,
                        // 2097152 / 8388608 × 100 = 25, so the used percentage is 100 − 25 = 75.
                        double memUsedPercent = (memFreeBytes / memTotalBytes) * 100;
                        double memUsedPercentRounded = Math.Round((100 - memUsedPercent), 2);


                        perfInfo.addValue("memPercUsed", memUsedPercentRounded);
                        perfInfo.addValue("memGBTotal", memTotalGB);
                        perfInfo.addValue("memGBFree", memFreeGB);
                        // The check fails only when usage is strictly greater than the limit. With
                        // memMax 90, 90.0 passes and 90.01 fails.
                        if (memUsedPercentRounded > memMaxUsage)
                        {
                            sb_message.AppendLine("--ERROR: Memory usage is  " + memFreeGB + "/" + memTotalGB + " (" + memUsedPercentRounded.ToString() + " %)");
                            perfCheckSum = true;
                            perfInfo.addValue("memGBState", ResultState.ERROR);
                        }
                        else
                        {
                            perfInfo.addValue("memGBState", ResultState.SUCCESS);
                            sb_message.AppendLine("--OK: Memory usage is  " + memFreeGB + "/" + memTotalGB + " (" + memUsedPercentRounded.ToString() + " %)");
                        }


                        //memory type 
                        string memcache_local = resultJObj["ocs"]["data"]["nextcloud"]["system"]["memcache.local"].ToString();
                        perfInfo.addValue("memcache", memcache_local);
                        sb_message.AppendLine("--INFO: Memory cache is (" + memcache_local);

                        double swapTotalBytes = double.Parse(resultJObj["ocs"]["data"]["nextcloud"]["system"]["swap_total"].ToString());
                        double swapFreeBytes = double.Parse(resultJObj["ocs"]["data"]["nextcloud"]["system"]["swap_free"].ToString());
                        // Same free-to-used conversion as memory, rounded twice. If swap_total and
                        // swap_free are both 0, the double division yields NaN, the comparison
                        // with the limit is false, and swap is reported OK.
                        double swapUsedPercentRounded = Math.Round(100 - (Math.Round((swapFreeBytes / swapTotalBytes) * 100, 2)), 2);

                        double swapTotalGB = Math.Round(swapTotalBytes / (1024.0 * 1024.0), 2);
                        double swapFreeGB = Math.Round(swapFreeBytes / (1024.0 * 1024.0), 2);
                        perfInfo.addValue("swapGBFree", swapFreeGB);
                        perfInfo.addValue("swapGBTotal", swapTotalGB);
                        perfInfo.addValue("swapPercUsed", swapUsedPercentRounded);
                        if (swapUsedPercentRounded > swapMaxUsage)
                        {
                            perfInfo.addValue("swapGBState", ResultState.ERROR);
                            sb_message.AppendLine("--ERROR: Swap usage is " + swapFreeGB + "/" + swapTotalGB + " (" + swapUsedPercentRounded.ToString() + " %)");
                            perfCheckSum = true;
                        }
                        else
                        {
                            perfInfo.addValue("swapGBState", ResultState.SUCCESS);
                            sb_message.AppendLine("--OK: Swap usage is " + swapFreeGB + "/" + swapTotalGB + " (" + swapUsedPercentRounded.ToString() + " %)");
                        }
                        // CPU, memory and swap breaches change the overall state only here. A
                        // space breach has already set it directly.
                        if (perfCheckSum)
                        {
                            result.State = ResultState.ERROR;
                            perfInfo.addValue("summaryState", ResultState.ERROR);
                        }
                        else
                        {
                            perfInfo.addValue("summaryState", ResultState.SUCCESS);
                        }
                        // perfInfo is attached only after every metric is read. If an exception
                        // occurs partway, no partial perfInfo is kept, but message lines already
                        // appended stay in the output.
                        result.addValue("perfInfo", perfInfo);

                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Cant read system data", ex);
                        result.addValue("noPerfInfo", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }

                    //active users 
                    try
                    {
                        ResultValue userInfo = new ResultValue(ResultState.INFO);

                        // Reads the activeUsers.last24hours count from the JSON.
                        int user_count = int.Parse(resultJObj["ocs"]["data"]["activeUsers"]["last24hours"].ToString());
                        userInfo.addValue("userCount", user_count);
                        sb_message.AppendLine("--INFO: Active User in the last 24 hours: " + user_count);
                        result.addValue("userInfo", userInfo);

                    }
                    catch (Exception ex)
                    {
                        // A failure here only logs and adds a message line. It adds no error value
                        // and leaves the state unchanged.
                        log4.Debug("Cant read active user count", ex);
                        sb_message.AppendLine("No active users found");
                    }




                }
            }
            catch (Exception unknown)
            {
                // Catches what the inner blocks don't, such as threshold parsing and JSON parsing
                // errors.
                log4.Error("Nextcloud Health Agent, unknownErr", unknown);
                sb_message.AppendLine("--ERROR: An unknown error has occured during the execution of our Nextcloud Health check!");
                result.State = ResultState.ERROR;
                result.addValue("unknownErr", new ResultValue(ResultState.ERROR));

            }
            // The message is written on every path, so even an early connection failure returns
            // the header lines and an error line.
            result.Message = sb_message.ToString();
            return result;
        }

        /// <summary>
        /// Gets the result of the nexctloud API request
        /// </summary>
        /// <param name="cloudHost"></param>
        /// <param name="ncToken"></param>
        /// <param name="URL"></param>
        /// <returns></returns>
        private string getCloudAPIResult(string cloudHost,string ncToken,string URL)
        {
            // The format fills only the host into {0}. The URL template must contain no other
            // placeholders.
            string result = string.Empty;

            //set our url

            cloudHost = string.Format(URL, cloudHost);
            //create our request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(cloudHost);
            var mycache = new CredentialCache();
            // The token travels in the NC-Token header. No Authorization header is sent in this
            // mode.
            request.Headers.Add("NC-Token", ncToken);
            request.ContentType = "application/x-www-form-urlencoded";
            // Nextcloud's OCS endpoints expect the OCS-APIRequest: true header on API calls.
            request.Headers.Add("OCS-APIRequest", "true");
            request.Method = "GET";

            // Ignore SSL errors, usually due to self signed or expired certificate
            request.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => true;



           
            //get the API result
            string result_response = string.Empty;
            try
            {
                // GetResponse throws WebException for non-success HTTP statuses and network
                // failures. Only a timeout returns "timeout", and any other case leaves the empty
                // string.
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        result_response = reader.ReadToEnd();
                    }
                }
            }
            catch (WebException webException)
            {
                if (webException.Status == WebExceptionStatus.Timeout)
                {
                    result_response = "timeout";
                    log4.Debug("WebException: ", webException);

                }
                
            }
            
            // The full response body is written at debug level.
            log4.Debug("the result: " + result_response);
            return result_response;
        }

        /// <summary>
        /// Gets the result of the nexctloud API request by credential
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="cloudHost"></param>
        /// <param name="URL"></param>
        /// <returns></returns>
        private string getCloudAPIResult(string username, string password, string cloudHost, string URL)
        {
            //result of overall request
            string result = string.Empty;
            //set our url

            cloudHost = string.Format(URL, HttpUtility.UrlEncode(username), HttpUtility.UrlEncode(password), cloudHost);

            // Encodes "username:password" as Base64 over ASCII bytes, in the standard Basic scheme
            // format.
            var encoded = Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password));

            string finalURL = cloudHost;
            //create our request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(finalURL);
            var mycache = new CredentialCache();
            mycache.Add(new Uri(finalURL), "Basic", new NetworkCredential(username, password));
            // The Authorization header goes out with the first request and does not wait for a
            // challenge. The URL also carries the URL-encoded credentials as userinfo.
            request.Headers.Add("Authorization", "Basic " + encoded);
            request.ContentType = "application/x-www-form-urlencoded";
            request.Headers.Add("OCS-APIRequest", "true");
            request.Method = "GET";

            // Ignore SSL errors, usually due to self signed or expired certificate
            request.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => true;

            //get the API result
            string result_response = string.Empty;
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        result_response = reader.ReadToEnd();
                    }

                    
                }
            }
            catch (WebException webException)
            {
                // Same result rules as the token variant. Timeouts give "timeout" and other web
                // errors give an empty string, both treated by the caller as no connection.
                if (webException.Status == WebExceptionStatus.Timeout)
                {
                    result_response = "timeout";
                    log4.Debug("WebException: ", webException);
                }
                
            }
            
            log4.Debug("the result: " + result_response);
            return result_response;
        }

        #endregion



    }



}
