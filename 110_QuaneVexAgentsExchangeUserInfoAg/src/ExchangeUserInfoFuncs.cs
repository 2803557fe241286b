/*
 * Checks a server's RPC and OWA user counts against a minimum and maximum by running an embedded
 * PowerShell script through an IContainerLink, then turns the script's JSON output into a Result
 * with message text, named values and measurements. getExchangeUserInfoV2 stores the credentials
 * and server name in fields, detects the version once through an Active Directory search, and
 * picks a local or remote shell before calling getExchangeInformationFromPowerShell. That method
 * records failed attempts in problemCount. restartHelper then kills the shell and retries while
 * the count is 1 or 2. When retries are used up, checkRequirements adds diagnostic text. The
 * message builder, the failure count, the cached version and the remote flag are instance fields,
 * so they carry over between calls on the same instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.ExchangeUserInfoAgent
{
    /// <summary>
    /// Holds state between runs on one instance: the detected version is cached and the failure
    /// count survives from one call to the next, so a later run can start with retries already used
    /// up.
    /// </summary>
    class ExchangeUserInfoFuncs
    {
        /// <summary>
        /// Static logger shared by every instance and registered under the agent type rather than
        /// this class, so its output appears under that logger's name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ExchangeUserInfoAgent));
        /// <summary>
        /// Message text for the current run. It is replaced at the start of each call and on each
        /// restart retry, and helper methods hand a builder back through object arrays that is
        /// assigned here. getExchangeUserInfoV2 copies it to result.Message at the end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Only the credential path sets this to true, and no line here sets it back to false. Once
        /// a run on this instance has used credentials, the parameter building and restartHelper
        /// keep choosing the remote shell.
        /// </summary>
        private bool useRemotePowerShell = false;
        private String username;
        private String password;
        private String domain;
        private String server;
        private String authMethod;

        /// <summary>
        /// -1 means not yet detected. A detected version is cached for later calls, but if
        /// detection returns -1 it is attempted again on the next call.
        /// </summary>
        private int exchangeVersion = -1;
        /// <summary>
        /// Count of consecutive failed attempts. Queue timeouts, empty output, remoting transport
        /// errors, unparsable output and unexpected queue states raise it, and usable output resets
        /// it to 0. restartHelper retries only while it is 1 or 2.
        /// </summary>
        private int problemCount = 0;
        /// <summary>
        /// Entry point for one sensor run. It fills the credential and server fields that the other
        /// methods read, makes sure MeasurementValues exists with a Count unit, and returns the
        /// result with Message set from the builder. minUsers and maxUsers form an inclusive
        /// allowed range for both user counts.
        /// </summary>
        public Result getExchangeUserInfoV2(int minUsers, int maxUsers, bool isVirtual, int interval, string guid, string username, string password, string domain, string servername, string auth, IContainerLink link, Result result)
        {
            // Each run starts with empty message text so that nothing from the previous run leaks
            // into the output.
            oldMessage = new StringBuilder();
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;
            this.authMethod = auth;
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);
            }
            try
            {
                // Detection runs only while the cached value is still -1, so the directory search
                // is not repeated on every run once it has succeeded.
                if (exchangeVersion == -1)
                {
                    exchangeVersion = getExchangeServerVersion();
                }

                bool useAuth = false;
                // Credentials count only when all three are non-empty. If any one is empty the run
                // uses no authentication, and versions 2013 and above (which includes 2014) fail
                // at once. The check compares against String.Empty, so a null value does not count
                // as empty here.
                if (username == String.Empty || password == String.Empty || domain == String.Empty)
                {
                    if (exchangeVersion >= 2013)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("For the new Exchange systems (from 2013 and above) authentication is required!!");
                        result.addValue("authReq", new ResultValue(ResultState.Critical));
                        result.Message = oldMessage.ToString();
                        // This path returns early, so it sets Message itself because the
                        // assignment at the end of the method is skipped.
                        return result;
                    }
                }
                else
                {
                    useAuth = true;
                }
                log4.Debug("Version: " + exchangeVersion.ToString());
                // -1, 2003, 2007 and every other unlisted code all end in the same Critical "not
                // supported" result. Only 2010, 2013 and 2014 go on to run the script.
                switch (exchangeVersion)
                {
                  
                    case -1:
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("No (supported) Exchange version found. Supported version are 2010 and above");
                            result.addValue("exNotSuppVers", new ResultValue(ResultState.Critical));
                            break;
                        }
                    case 2003:
                    case 2007:
                    default:
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("No (supported) Exchange version found. Supported version are 2010 and above");
                            result.addValue("exNotSuppVers", new ResultValue(ResultState.Critical));
                            break;
                        }
                    case 2010:
                    case 2013:
                    case 2014:
                        {
                            // Without credentials the local shell type is used. With credentials
                            // every supported version, including 2010, switches to the remote
                            // shell and sets the field that later calls read.
                            ShellType type = ShellType.Ex2010Local;
                            bool allGood = true;
                            if (useAuth)
                            {
                                type = ShellType.Ex2013_2016Remote;
                                useRemotePowerShell = true;
                                try
                                {
                                    // If the validation call throws, the error is only logged and
                                    // allGood stays true, so the check still runs with the entered
                                    // credentials.
                                    if (!SecurityTools.validateCredentials(domain, username, password))
                                    {
                                        oldMessage.AppendLine("The credentials you have entered are false! Please re-check your settings!");
                                        oldMessage.AppendLine("Also consider that the credentials are only required for Exchange 2013 and newer systems");
                                        result.State = ResultState.Critical;
                                        result.addValue("credErr", new ResultValue(ResultState.Critical));
                                        allGood = false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log4.Error("Exchange userAuth", ex);
                                }

                            }
                            if (allGood)
                            {
                                // First attempt. If it leaves problemCount at 1 or 2,
                                // restartHelper takes over and retries.
                                result = getExchangeInformationFromPowerShell(exchangeVersion, minUsers, maxUsers, isVirtual, interval, guid, link, type, result);
                                restartHelper(type, link, exchangeVersion, minUsers, maxUsers, isVirtual, interval, guid, result);
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled further in, including one from version detection, ends
                // the run as Critical with a generic message.
                log4.Error("Exchange User funcs v2, main error", ex);
                oldMessage.AppendLine("Unknown error occured while executing our Exchange Health check!");
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }
            // Reads the field rather than a local, because helpers and restartHelper may have
            // replaced the builder during the run.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Retry loop driven by problemCount. Each pass waits 60 seconds, kills the shell for the
        /// current credentials and server, waits another 30 seconds, clears the result and message,
        /// and enqueues the script again. Trace: the first failure gives a count of 1 and one pass;
        /// a failure in that pass gives 2 and another pass; a third failure gives 3 and the loop
        /// ends. A success resets the count to 0 and also ends it. If the count is already 3 or
        /// more on entry, the loop does not run.
        /// </summary>
        private Result restartHelper(ShellType shellType, IContainerLink link, int version, int minUsers, int maxUsers, bool isVirtual, int interval, string guid,Result result)
        {
            while (problemCount == 1 || problemCount == 2)
            {

                ExchPSInitArgs adArgs = new ExchPSInitArgs();
                adArgs.AuthenticationMethod = authMethod;
                adArgs.Domain = domain;
                adArgs.Password = PowerShellAPI.Encrypt(password);
                // The machine's own DNS domain suffix, which is different from the credential
                // domain held in the domain field.
                string es = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                // The server name is qualified unless it already ends with "." plus the credential
                // domain or with the machine suffix. For example, "srv1" with the suffix
                // "dom.local" becomes "srv1.dom.local". If the suffix is empty, EndsWith("") is
                // true and the name is used unchanged.
                if (!server.EndsWith("." + domain) && !server.EndsWith(es))
                {
                    log4.Debug(server + "." + es);
                    adArgs.Servername = server + "." + es;
                }
                else
                {
                    adArgs.Servername = server;
                }
                adArgs.Username = username;
                Thread.Sleep(60000);
                if (useRemotePowerShell)
                {
                    adArgs.UseRemote = 1;
                    // The shell to kill is chosen from the useRemotePowerShell field, not from the
                    // shellType parameter, which is only used for the re-enqueue below.
                    link.KillPowerShell(adArgs, ShellType.Ex2013_2016Remote);
                    log4.Debug("Exchange UserInfo is killing the deamon");
                    log4.Debug("problemCount is " + problemCount.ToString());
                }
                else
                {
                    adArgs.UseRemote = 0;
                    link.KillPowerShell(adArgs, ShellType.Ex2010Local);
                }
                // A second pause after the kill, before the script is queued again.
                Thread.Sleep(30000);
                // Clearing removes the values and state of the failed attempt, so that they do not
                // mix with those of the retry.
                result.Clear();
                oldMessage = new StringBuilder();
                result = getExchangeInformationFromPowerShell(exchangeVersion, minUsers, maxUsers, isVirtual, interval, guid, link, shellType,result);
            }
            return result;
        }
        
        /// <summary>
        /// Runs one attempt. It builds shell arguments and script parameters, enqueues the embedded
        /// script, waits for it, and then classifies the outcome. Retryable failures raise
        /// problemCount and mostly return Timeout; usable output is parsed into server info, user
        /// counts and range checks. After retries are exhausted it calls checkRequirements to
        /// explain the failure.
        /// </summary>
        private Result getExchangeInformationFromPowerShell(int version, int minUsers, int maxUsers, bool isVirtual, int interval, string guid, IContainerLink link, ShellType type,Result result)
        {
            JObject jres = null;
            try
            {
                jres = new JObject();
            }
            catch (Exception) { }
            string fqdn = "";
            // This local shadows the domain field. Below, "domain" means the machine DNS suffix
            // and "this.domain" means the credential domain.
            string domain = string.Empty;
            try
            {
                domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string hostname = System.Net.Dns.GetHostName();
                // An empty server name falls back to the local host name, and that name is written
                // back to the field, so the version detection on later calls and restartHelper
                // also use it.
                if (server != String.Empty)
                {
                    hostname = server;
                }
                else
                {
                    server = hostname;
                }
                // The suffix is appended unless the host name already contains it anywhere. "srv1"
                // with "dom.local" gives "srv1.dom.local". An empty suffix is always contained, so
                // the host name stays as it is.
                if (!hostname.Contains(domain))
                {
                    fqdn = hostname + "." + domain;
                }
                else
                {
                    fqdn = hostname;
                }
                jres.Add("FQDN", fqdn);
            }
            catch (Exception) { }



            try
            {
                // The script is read from a manifest resource of this assembly by its full name,
                // so this string has to match the embedded script's resource name.
                byte[] cmdScript = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeUserInfoAgent.ExchangeUserInfo.ps1"));

                // useRemote and versionInfo are always passed. The user, encrypted password,
                // domain, server name and optional authMethod are passed only in remote mode.
                Dictionary<string, Object> parameters = new Dictionary<string, Object>();


                ExchPSInitArgs argsObj = new ExchPSInitArgs();
                argsObj.AuthenticationMethod = authMethod;
                argsObj.Domain = this.domain;
                argsObj.Password = PowerShellAPI.Encrypt(password);
                // Same qualification rule as in restartHelper, but with the local machine suffix.
                // The init arguments get the qualified name, while the script's "servername"
                // parameter gets the unqualified server field.
                if (!server.EndsWith("." + this.domain) && !server.EndsWith(domain))
                {
                    log4.Debug(server + "." + domain);
                    argsObj.Servername = server + "." + domain;
                }
                else
                {
                    argsObj.Servername = server;
                }
                argsObj.Username = username;
                if (useRemotePowerShell)
                {
                    argsObj.UseRemote = 1;
                    parameters.Add("user", username);
                    parameters.Add("pass", PowerShellAPI.Encrypt(password));
                    parameters.Add("domain", this.domain);
                    if (!String.IsNullOrEmpty(authMethod))
                    {
                        parameters.Add("authMethod", authMethod);
                    }
                    parameters.Add("useRemote", 1);
                    parameters.Add("servername", server);
                }
                else
                {
                    parameters.Add("useRemote", 0);
                    argsObj.UseRemote = 0;
                }
               
                argsObj.ExchangeVersion = this.exchangeVersion;// Exchange Snapin version
                parameters.Add("versionInfo", this.exchangeVersion);
                // The PSResult starts with an unsignalled wait event and a five minute timeout.
                // EnqueuePowerShell returns the object whose CurrentState decides the branch
                // below.
                PSResult res = new PSResult();
                res.WaitEvent = new ManualResetEvent(false);
                res.TimeoutInMinutes = 5;
                res = link.EnqueuePowerShell(guid, cmdScript, parameters, argsObj, type, res);
                // A job that is still queued returns Timeout without touching problemCount, so
                // this case does not start restartHelper.
                if (res.CurrentState == QueueStatus.Queued)
                {
                    result.State = ResultState.Timeout;
                    return result;
                }
                else if(res.CurrentState == QueueStatus.Executing)
                {
                    try
                    {
                        log4.Debug("Estimated waiting time in minutes is: " + res.EstimatedWaitingTime.ToString());
                    }
                    catch (Exception) { }
                    // Waits up to 1,200,000 ms, which is 20 minutes, for the event. If the wait
                    // runs out, the job is treated as lost.
                    if (!res.WaitEvent.WaitOne(1200000,true))
                    {
                        log4.Debug("ExchangeQueue: Timeout waitOne");
                        res.CurrentState = QueueStatus.Lost;
                    }
                    // Lost or timed-out jobs raise the count every time, but mark the result
                    // Critical only if the count was already 2 or more. Counts 0 and 1 leave the
                    // state unchanged and let restartHelper retry. Count 2 adds the timeout
                    // message and then becomes 3.
                    if (res.CurrentState == QueueStatus.Lost || res.CurrentState == QueueStatus.TimeoutOccured)
                    {
                        if (problemCount >= 2)
                        {
                            result.State = ResultState.Critical;
                            log4.Error("ExchangeUserAgent, PowerShell result is: " + res.CurrentState.ToString());
                            oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                            result.addValue("timeOutScript", new ResultValue(ResultState.Critical));
                        }
                        problemCount++;
                    }
                    else
                    {
                        String tmp = res.Result;
                        log4.Debug("Exchange FULL RESULT:" + tmp);
                        // Empty output and a remoting transport failure are both retried while the
                        // count is at most 2. Past that, they fall through to the error parsing
                        // below like any other output.
                        if (string.IsNullOrEmpty(tmp))
                        {
                            if (problemCount <= 2)
                            {
                                problemCount++;
                                result.State = ResultState.Timeout;
                                return result;
                            }
                        }
                        else if (tmp.Contains("OperationStopped") && tmp.Contains("PSRemotingTransportException"))
                        {
                            if (problemCount <= 2)
                            {
                                problemCount++;
                                result.State = ResultState.Timeout;
                                return result;
                            }
                        }
                        
                        // The earlier count is kept because output that cannot be converted below
                        // still counts as a failure, even though the count is reset here.
                        int previousProblemCount = problemCount;
                        problemCount = 0;
                        // getErrorMsg takes the raw output, the result and the message, and
                        // returns them as [Result, StringBuilder]. Both are taken back. Parsing
                        // continues only if the state is still Ok.
                        object[] errHandler = PScriptFuncs.getErrorMsg(tmp, result, oldMessage);
                        result = (Result)errHandler[0];
                        oldMessage = (StringBuilder)errHandler[1];
                        if (result.State == ResultState.Ok)
                        {
                            try
                            {
                                SimplePSObject results = PowerShellAPI.convertJSONToSimpleObject(tmp);
                                if (result.State == ResultState.Ok)
                                {
                                    if (results == null)
                                    {
                                        // Output that could not be converted is retried while the
                                        // count from before the reset above is at most 2.
                                        if (previousProblemCount <= 2)
                                        {
                                            problemCount = previousProblemCount + 1;
                                            result.State = ResultState.Timeout;
                                            return result;
                                        }
                                        // Conversion failed after the retries were used up: mark
                                        // Critical, then run the requirements test to explain the
                                        // failure in the message.
                                        result.State = ResultState.Critical;
                                        result.addValue("exPSError", new ResultValue(ResultState.Critical));
                                        oldMessage.AppendLine("--No information via powershell available!!");
                                        object[] tmpp = checkRequirements(link, guid, server, username, password, this.domain, authMethod, result, oldMessage);
                                        result = (Result)tmpp[0];
                                        oldMessage = (StringBuilder)tmpp[1];
                                    }
                                    else
                                    {
                                        // The output is expected to hold a serverInfo array whose
                                        // first element has "roles" and "version". A missing key
                                        // or a wrong shape throws, and the catch below turns that
                                        // into psProcessErr.
                                        JObject jo = JObject.Parse(results.extraData.ToJsonString());
                                        JObject joServerInfo = (JObject)((JArray)jo["serverInfo"])[0];
                                        oldMessage.AppendLine("Server Information");
                                        oldMessage.AppendLine("---------------------------------");
                                        ResultValue rvServer = new ResultValue(ResultState.Info);
                                        rvServer.addValue("Roles", ((JValue)joServerInfo["roles"]).Value.ToString());
                                        rvServer.addValue("FQDN", fqdn);
                                        rvServer.addValue("Version", ((JValue)joServerInfo["version"]).Value.ToString());
                                        try
                                        {
                                            String tmpStr = ((JValue)joServerInfo["version"]).Value.ToString();
                                            // The short version is the text before the first "(",
                                            // with "Version" removed and trimmed: "Version 15.1
                                            // (Build 1)" gives "15.1". Without a "(", IndexOf
                                            // returns -1, Substring throws, and shortVers is left
                                            // out.
                                            String minVers = tmpStr.Substring(0, tmpStr.IndexOf("(")).Replace("Version", "").Trim();
                                            rvServer.addValue("shortVers", minVers);
                                        }
                                        catch (Exception) { }
                                        result.addValue("serverInfo", rvServer);
                                        oldMessage.AppendLine("FQDN:" + fqdn);
                                        oldMessage.AppendLine("Roles:" + ((JValue)joServerInfo["roles"]).Value.ToString());
                                        oldMessage.AppendLine("Version:" + ((JValue)joServerInfo["version"]).Value.ToString());
                                        try
                                        {
                                            jres.Add("Roles", ((JValue)joServerInfo["Roles"]).Value.ToString());
                                            jres.Add("Version", ((JValue)joServerInfo["Version"]).Value.ToString());
                                        }
                                        catch (Exception) { }

                                        String role = ((JValue)joServerInfo["roles"]).Value.ToString();
                                        oldMessage.AppendLine("User Overview (RPC/OWA)");
                                        oldMessage.AppendLine("----------------------------------------");
                                        bool allGood = true;


                                        // Role gate. For 2013 and above the role text must contain
                                        // "Mailbox". Below that it must contain "Client" or
                                        // "Unknown". Otherwise an Info placeholder with RPC Count
                                        // -1 is added, the count checks are skipped, and the state
                                        // is left as it is.
                                        if(this.exchangeVersion >= 2013)
                                        {
                                            if (!role.Contains("Mailbox"))
                                            {
                                                allGood = false;
                                                oldMessage.AppendLine("This information is only available on Mailbox servers (under 2013 and above)");
                                                result.addValue("notAvailNew", new ResultValue(ResultState.Info));
                                                try
                                                {
                                                    ResultValue rvNot = new ResultValue(ResultState.Info);
                                                    rvNot.addValue("OK", "The rpc user info is not available");
                                                    rvNot.addValue("Count", -1);
                                                    result.addValue("RPC", rvNot);
                                                }
                                                catch (Exception) { }
                                            }
                                        }
                                        else
                                        {
                                            if (!role.Contains("Client") && !role.Contains("Unknown"))
                                            {
                                                allGood = false;
                                                oldMessage.AppendLine("This information is only available on CAS servers (from 2007 till 2010)");
                                                result.addValue("notAvailOld", new ResultValue(ResultState.Info));
                                                try
                                                {
                                                    ResultValue rvNot = new ResultValue(ResultState.Info);
                                                    rvNot.addValue("OK", "The rpc user info is not available");
                                                    rvNot.addValue("Count", -1);
                                                    result.addValue("RPC", rvNot);
                                                }
                                                catch (Exception) { }
                                            }
                                        }
                                        if (allGood)
                                        {
                                            // -1 marks a count as unavailable. A missing
                                            // counterInfo or a value that cannot be parsed leaves
                                            // it at -1.
                                            int cRPC = -1;
                                            int cOWA = -1;
                                            bool minMaxProblem = false;
                                            try
                                            {
                                                JObject counterInfo = (JObject)((JArray)jo["counterInfo"])[0];

                                                try
                                                {
                                                    cRPC = int.Parse(((JValue)counterInfo["RPCVal"]).Value.ToString());
                                                }
                                                catch (Exception) { }
                                                try
                                                {
                                                    cOWA = int.Parse(((JValue)counterInfo["OWAVal"]).Value.ToString());
                                                }
                                                catch (Exception) { }
                                            }
                                            catch (Exception) { }
                                            ResultValue connRv = new ResultValue(ResultState.Info);
                                            if (cRPC == -1)
                                            {
                                                oldMessage.AppendLine("The rpc user info is not available");
                                                connRv.addValue("rpcNotAvail", 1);
                                                connRv.addValue("rpcState", ResultState.Info);
                                            }
                                            else
                                            {
                                                // The measurement is recorded before the range
                                                // check. The range is inclusive: with min 5 and max
                                                // 100, 3 is Critical "below 5", 100 is OK, and 101
                                                // is Critical "above 100".
                                                result.MeasurementValues.setValue("RPC Users", cRPC);
                                                if (cRPC < minUsers)
                                                {
                                                    result.State = ResultState.Critical;
                                                    connRv.addValue("rpcState", ResultState.Critical);
                                                    oldMessage.AppendLine("    -ERROR: RPC user count is " + cRPC.ToString() + " ( this is below " + minUsers.ToString() + " )");
                                                    minMaxProblem = true;
                                                }
                                                else if (cRPC > maxUsers)
                                                {
                                                    result.State = ResultState.Critical;
                                                    connRv.addValue("rpcState", ResultState.Critical);
                                                    oldMessage.AppendLine("    -ERROR: RPC user count is " + cRPC.ToString() + " ( this is above " + maxUsers.ToString() + " )");
                                                    minMaxProblem = true;
                                                }
                                                else
                                                {
                                                    connRv.addValue("rpcState", ResultState.Ok);
                                                    oldMessage.AppendLine("    -OK: RPC user count is " + cRPC.ToString());
                                                }
                                                connRv.addValue("rpccount", cRPC);
                                            }
                                            // OWA follows the same rules as RPC, and -1 again
                                            // means the count is unavailable.
                                            if (cOWA == -1)
                                            {
                                                oldMessage.AppendLine("The OWA user info is not available");
                                                connRv.addValue("owaNotAvail", 1);
                                                connRv.addValue("owaState", ResultState.Info);
                                            }
                                            else
                                            {
                                                result.MeasurementValues.setValue("OWA Users", cOWA);
                                                if (cOWA < minUsers)
                                                {
                                                    result.State = ResultState.Critical;
                                                    connRv.addValue("owaState", ResultState.Critical);
                                                    oldMessage.AppendLine("    -ERROR: OWA user count is " + cOWA.ToString() + " ( this is below " + minUsers.ToString() + " )");
                                                    minMaxProblem = true;
                                                }
                                                else if (cOWA > maxUsers)
                                                {
                                                    result.State = ResultState.Critical;
                                                    connRv.addValue("owaState", ResultState.Critical);
                                                    oldMessage.AppendLine("    -ERROR: OWA user count is " + cOWA.ToString() + " ( this is above " + maxUsers.ToString() + " )");
                                                    minMaxProblem = true;
                                                }
                                                else
                                                {
                                                    oldMessage.AppendLine("    -OK: OWA user count is " + cOWA.ToString());
                                                    connRv.addValue("owaState", ResultState.Ok);
                                                }
                                                connRv.addValue("owacount", cOWA);
                                            }
                                            // The summary is Critical only if either count was out
                                            // of range. Unavailable counts do not make it
                                            // Critical.
                                            if (minMaxProblem)
                                            {
                                                connRv.addValue("summaryState", ResultState.Critical);
                                            }
                                            else
                                            {
                                                connRv.addValue("summaryState", ResultState.Ok);
                                            }
                                            result.addValue("connInfo", connRv);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("ExchangeUserAgent  powershell handle api results", ex);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.Critical;
                                result.addValue("psProcessErr", new ResultValue(ResultState.Critical));
                            }
                        }
                    }
                }
                else
                {
                    // Any other queue state is retried while the count is at most 2. After that it
                    // becomes Critical with the requirements test. The count is not reset on this
                    // path.
                    if (problemCount <= 2)
                    {
                        log4.Debug("Queue State is: " + res.CurrentState.ToString());
                        log4.Debug("counted problemcount because of an queue state problem (other)");
                        problemCount++;
                        result.State = ResultState.Timeout;
                    }
                    else
                    {
                        log4.Debug("Queue State is: " + res.CurrentState.ToString());
                        result.State = ResultState.Critical;
                        result.addValue("exPSError", new ResultValue(ResultState.Critical));
                        oldMessage.AppendLine("--No information via powershell available!!");
                        object[] tmpp = checkRequirements(link, guid, server, username, password, this.domain, authMethod, result, oldMessage);
                        result = (Result)tmpp[0];
                        oldMessage = (StringBuilder)tmpp[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Setup or enqueue errors end as Critical without raising problemCount, so they
                // never trigger restartHelper.
                log4.Error("ExchangeUserInfo in powerShell funcs", ex);
                result.State = ResultState.Critical;
                result.addValue("exPSError", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("--No information via powershell available!!");
            }
            return result;
        }


        /// <summary>
        /// Runs the requirements test with the same link, agent id and credentials, then reports
        /// one of three outcomes. If the test is not fulfilled, the result is Critical with an
        /// entry for each flagged problem. If it is fulfilled but scripts are blocked by policy,
        /// only an info note is added. If everything passed, the text lists possible other causes.
        /// Returns the result and builder it was given, as [Result, StringBuilder], after adding to
        /// them.
        /// </summary>
        private object[] checkRequirements(IContainerLink link, string agentGuid, String server, String username, String password, String domain, String authMethod, Result result, StringBuilder oldMessage)
        {
            object[] res = new object[2];
            RequirementsResult reqTest = PSRequirements.testForExchangeRequirements(link, agentGuid, server, username, password, domain, authMethod);
            // Collects the flag entries, which every branch adds to the result under reqTestInfo.
            ResultValue info = new ResultValue();
            if (!reqTest.Fullfilled)
            {
                result.State = ResultState.Critical;
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");
                // The flags are checked on their own, so several can be set at once and each adds
                // its own entry and message line.
                if (reqTest.ScriptExecutionErr)
                {
                    info.addValue("scriptExecErr", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }
                if (reqTest.CredentialErr)
                {
                    info.addValue("credErr", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                    oldMessage.AppendLine("---------Also consider that the credentials are only required for Exchange 2013 and newer systems");
                }
                if (reqTest.RemoteHostNotAvailable)
                {
                    info.addValue("hostNotAvail", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! Please make sure that the servername is correct and the WinRM services are working properly (or support the given authentication method). You can verify this by running winrm quickconfig on the system.");
                }
                if (reqTest.AddInsNotLoadedOrFound)
                {
                    info.addValue("modNotAvail", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: The exchange commands were not available! Please make sure that this sensor is created on an exchange system. If so, make sure all entered settings are correct and the exchange snapins are available (Does the Exchange Management shell work?).");
                }
                if (reqTest.UnknownError)
                {
                    info.addValue("unknown", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an exchange system. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }
                result.addValue("reqTestInfo", info);
            }
            else if (reqTest.ScriptExecutionErr)
            {
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");
                info.addValue("scriptExecErr", new ResultValue(ResultState.Info));
                oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                result.addValue("reqTestInfo", info);
            }
            else
            {
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");
                info.addValue("successfull", new ResultValue(ResultState.Info));
                oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other Exchange related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                result.addValue("reqTestInfo", info);
            }
            res[0] = result;
            res[1] = oldMessage;
            return res;
        }

        /// <summary>
        /// Reads the server's version text from Active Directory and maps it to a year-style code.
        /// It returns -1 when the machine is not in a domain, the search fails, no entry matches
        /// the name, or the text is not recognized.
        /// </summary>
        public int getExchangeServerVersion()
        {

            int res = -1;
            String versionString = "";
            try
            {
                // The lookup depends on the machine being joined to a domain. If that or the
                // search throws, the version stays undetected and is looked up again next run.
                string domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().ToString();

                // rootDSE supplies the configuration naming context, and the search under it
                // collects every object of class msExchExchangeServer. The using blocks dispose
                // the entries and the searcher.
                using (DirectoryEntry dseRoot = new DirectoryEntry(String.Format("LDAP://{0}/rootDSE", domain)))
                using (DirectoryEntry searchRoot = new DirectoryEntry(String.Format("LDAP://{0}/{1}", domain, dseRoot.Properties["configurationNamingContext"].Value.ToString())))
                using (DirectorySearcher search = new DirectorySearcher(searchRoot, "(&(objectClass=msExchExchangeServer))"))
                {
                    SearchResultCollection resCol = search.FindAll();
                    log4.Debug("ad detection results: " + resCol.Count.ToString());
                    foreach (SearchResult tmpResult in resCol)
                    {
                        DirectoryEntry tmpDt = tmpResult.GetDirectoryEntry();

                        // The match is a case-insensitive compare against the host part of the
                        // configured server name, or against the local host name when none is set.
                        // The first match wins.
                        if (server != String.Empty)
                        {
                            // Only the first label of the server name is compared, so
                            // "srv1.dom.local" matches an entry named "srv1".
                            if (!tmpDt.Properties["name"].Value.ToString().ToLower().Equals(server.Split('.')[0].ToLower()))
                            {
                                continue;
                            }
                            versionString = tmpDt.Properties["serialNumber"].Value.ToString();
                            log4.Debug("versionString bitch: " + versionString);
                            break;
                        }
                        else
                        {
                            if (tmpDt.Properties["name"].Value.ToString().ToLower().Equals(System.Net.Dns.GetHostName().ToLower()))
                            {
                                versionString = tmpDt.Properties["serialNumber"].Value.ToString();
                                log4.Debug("versionString bitch: " + versionString);
                                break;
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Exchange Health, server Version detection error :'(", ex);
                versionString = String.Empty;
            }
            try
            {
                try
                {
                    // Everything from the first "(" is dropped, so build text after it cannot
                    // match the version checks: "Version 15.1 (Build 1)" becomes "Version 15.1 ".
                    if (versionString.Contains("("))
                    {
                        versionString = versionString.Remove(versionString.IndexOf("("));
                    }
                }
                catch (Exception) { }
                // Matching is by substring, tested in this order: 6.5, then 8.0 to 8.3, 14.0 to
                // 14.3, 15.0 to 15.3 and 16.0 to 16.3, giving 2003, 2007, 2010, 2013 and 2014.
                // Anything else gives -1. Trace: "Version 15.1 " misses the first three groups and
                // contains "15.1", so the result is 2013.
                if (versionString.Contains("6.5"))
                {
                    res = 2003;
                }
                else if (versionString.Contains("8.0") || versionString.Contains("8.1") || versionString.Contains("8.2") || versionString.Contains("8.3"))
                {
                    res = 2007;
                }
                else if (versionString.Contains("14.0") || versionString.Contains("14.1") || versionString.Contains("14.2") || versionString.Contains("14.3"))
                {
                    res = 2010;
                }
                else if (versionString.Contains("15.0") || versionString.Contains("15.1") || versionString.Contains("15.2") || versionString.Contains("15.3"))
                {
                    res = 2013;
                }
                else if (versionString.Contains("16.0") || versionString.Contains("16.1") || versionString.Contains("16.2") || versionString.Contains("16.3"))
                {
                    res = 2014;
                }
                else
                {
                    res = -1;
                }
            }
            catch (Exception) { }
            return res;
        }
    }
    /// <summary>
    /// Plain data holder with no behavior. Its defaults are a non-error state, an empty message and
    /// empty collections of named numbers and other data.
    /// </summary>
    internal class SimpleJsonObject
    {
        public bool error = false;
        public String message = String.Empty;
        public Dictionary<String, double> mValues = new Dictionary<string, double>();
        public Hashtable data = new Hashtable();
    }
    
}
