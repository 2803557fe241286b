/*
 * Runs an Exchange message-overview check and turns its output into a Result with values,
 * measurement values and a text message. getMessageResultFromExchange is the entry point: it
 * detects the Exchange version from Active Directory and checks any credentials given. It then
 * enqueues an embedded PowerShell script through the container link, and
 * getExchangeMessageQueueInfos parses the script's JSON and compares its counters against the
 * caller's thresholds. The fields for credentials, server, message builder and remote flag are set
 * on each call and read by the other methods. problemCount outlives calls: failed or empty runs
 * raise it, restartHelper re-runs the query while it is 1 or 2, and later failures append
 * requirement diagnostics from checkRequirements.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.ExchangeMessageOverviewAgent
{
    /// <summary>
    /// Holds per-check state in instance fields, so one instance should not serve two checks at the
    /// same time. exchangeVersion and problemCount keep their values from one call to the next.
    /// </summary>
    internal class ExchangeMessageFuncs
    {
        /// <summary>
        /// Set from the guid argument on each call. It identifies the agent to EnqueuePowerShell
        /// and to the requirements test.
        /// </summary>
        private string agentGuid = string.Empty;
		/// <summary>
		/// Collects the human-readable report. It is replaced at the start of each call and before
		/// each retry, and at the end of getMessageResultFromExchange it becomes result.Message.
		/// </summary>
		private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Set to true only when all three credential fields are non-empty for a supported version.
        /// It then drives UseRemote = 1, the extra script arguments and which shell type
        /// restartHelper kills.
        /// </summary>
        private bool useRemotePowerShell;

        /// <summary>
        /// Version of Exchage server (e.g. 2007, 2010, 2013)
        /// </summary>
        private int exchangeVersion = -1;

        /// <summary>
        /// The logger is keyed to the agent type rather than to this class, so its entries appear
        /// under the agent's logger name.
        /// </summary>
        private readonly static ILog log4 =
           LogManager.GetLogger(typeof(ExchangeMessageOverviewAgent));

        /// <summary>
        /// These four fields and authMethod are copied from the arguments on each call.
        /// restartHelper and the requirements test read them from here instead of taking them as
        /// parameters.
        /// </summary>
        private string username;
        private string password;
        private string domain;
        private string server;
        private string authMethod;
        /// <summary>
        /// Counts consecutive failed PowerShell runs. An Error queue state or usable output resets
        /// it to 0. Timeouts, empty or transport-failure output and other queue states raise it.
        /// The value 3 or more ends retries and turns the next failure into a Warning with
        /// diagnostics.
        /// </summary>
        private int problemCount;


        public ExchangeMessageFuncs()
        {
        }

        /// <summary>
        /// Stores the inputs in fields, gates on version and credentials, and runs one query plus
        /// any retries. The -1 threshold rule applies to maxDefer, maxRecMB and maxSendMB. Returns
        /// the same Result object with Message filled in from oldMessage.
        /// </summary>
        public Result getMessageResultFromExchange(int maxCountReceived, int maxCountSend, int maxFailed, int maxPoisoned, int maxDefer, int maxSendMB, int maxRecMB, int interval, string guid, string username, string password, string domain, string servername, string auth, IContainerLink link, Result result)
        {
            // Both resets are needed because the fields survive from the previous call. Without
            // them, old report text or a stale remote flag would leak into this run.
            oldMessage = new StringBuilder();
            useRemotePowerShell = false;
            this.agentGuid = guid;
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;
            this.authMethod = auth;
            bool userCreds = false;
            try
            {
                // Detection uses the server field just assigned above, so the Exchange server in
                // Active Directory is matched against this call's server name.
                if (exchangeVersion == -1)
                {
                    exchangeVersion = getExchangeServerVersion();
                }

                // Only empty strings count as missing here. A null username, password or domain
                // fails these tests and takes the credentials branch.
                if (username == string.Empty || password == string.Empty || domain == string.Empty)
                {
                    // Below 2013, missing credentials are allowed and the check runs in-process.
                    // From 2013 on it stops with a Warning. Message is set here because this early
                    // return skips the assignment at the end.
                    if (exchangeVersion >= 2013)
                    {
                        result.State = ResultState.Warning;
                        oldMessage.AppendLine("For the new Exchange systems (from 2013 and above) authentication is required!!");
                        result.addValue("authReq", new ResultValue(ResultState.Warning));
                        result.Message = oldMessage.ToString();
                        return result;
                    }
                }
                else
                {
                    userCreds = true;
                }

                // Only the mapped values 2007, 2010, 2013 and 2014 run the check. 2003 and -1 both
                // fall to the default branch.
                switch (exchangeVersion)
                {
                    case 2007:
                    case 2010:
                    case 2013:
                    case 2014:
                        // Without credentials the query runs in the in-process Exchange shell.
                        // With credentials it is switched to the remote shell type.
                        ShellType shellType = ShellType.ExchangeInProc;
                        bool go = true;
                        if (userCreds)
                        {
                            useRemotePowerShell = true;
                            shellType = ShellType.ExchangeRemote;
                            try
                            {
                                // A rejected login sets go to false, so no script is enqueued. If
                                // validation itself throws, the error is only logged and go stays
                                // true, so the query is still attempted.
                                if (!SecurityTools.validateCredentials(this.domain, this.username, this.password))
                                {
                                    oldMessage.AppendLine("The credentials you have entered are false! Please re-check your settings!");
                                    oldMessage.AppendLine("Also consider that the credentials are only required for Exchange 2013 and newer systems");
                                    result.State = ResultState.Warning;
                                    result.addValue("credErr", new ResultValue(ResultState.Warning));
                                    go = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Exchange userAuth", ex);
                            }
                        }
                        if (go)
                        {
                            // The query must run before restartHelper, because restartHelper's
                            // loop condition reads the problemCount that this first attempt leaves
                            // behind.
                            result = getExchangeMessageQueueInfos(maxCountReceived, maxCountSend, maxFailed, maxPoisoned, maxDefer, maxSendMB, maxRecMB, interval, link, shellType, result);
                            // The Result returned by restartHelper is not assigned. The retry
                            // output reaches the caller through the object restartHelper clears in
                            // place and through the oldMessage field it replaces, which is copied
                            // into Message below.
                            this.restartHelper(shellType, link, maxCountReceived, maxCountSend, maxFailed, maxPoisoned, maxDefer, maxSendMB, maxRecMB, interval, result);
                        }
                        break;
                    default:
                        result.State = ResultState.Warning;
                        oldMessage.AppendLine("No (supported) Exchange version found. Supported version are 2007 and above");
                        result.addValue("exNotSuppVers", new ResultValue(ResultState.Warning));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the inner handlers ends in a generic Warning. Text
                // appended before the exception stays in the message.
                log4.Error("Exchange Health funcs v2, main error", ex);
                oldMessage.AppendLine("Unknown error occured while executing our Exchange Message Overview check!");
                result.State = ResultState.Warning;
                result.addValue("unknownErr", new ResultValue(ResultState.Warning));
            }
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Retries while problemCount is 1 or 2. Example: a first timeout moves the count from 0 to
        /// 1 and a second from 1 to 2. A third timeout adds the warning and moves it to 3, which
        /// ends the loop. That makes at most two retries, each after about 90 seconds of waiting.
        /// </summary>
        private Result restartHelper(ShellType shellType, IContainerLink link, int maxCountReceived, int maxCountSend, int maxFailed, int maxPoisoned, int maxDefer, int maxSendMB, int maxRecMB, int interval, Result result)
        {
            while (problemCount == 1 || problemCount == 2)
            {
                ExchPSInitArgs exchArgs = new ExchPSInitArgs();
                exchArgs.AuthenticationMethod = this.authMethod;
                exchArgs.Domain = this.domain;
                // The password is passed through PowerShellAPI.Encrypt before it is handed to the
                // link, as the query method also does.
                exchArgs.Password = PowerShellAPI.Encrypt(this.password);

                // Example: server "ex01", user domain "corp", machine domain "corp.local". "ex01"
                // ends with neither ".corp" nor "corp.local", so "ex01.corp.local" is used. A
                // server already ending in either suffix is passed unchanged.
                string dom = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (!server.EndsWith("." + domain) && !server.EndsWith(dom))
                {
                    log4.Debug("used " + server + "." + dom + " for deamon");
                    exchArgs.Servername = server + "." + dom;
                }
                else
                {
                    exchArgs.Servername = server;
                }
                exchArgs.Username = username;

                // Waits one minute, kills the shell matching the current mode, then waits 30
                // seconds more before re-enqueuing the script.
                Thread.Sleep(1 * 60 * 1000);
                if (this.useRemotePowerShell)
                {
                    exchArgs.UseRemote = 1;
                    link.KillPowerShell(exchArgs, ShellType.ExchangeRemote);
                    log4.Debug("Exchange MessageOverview is killing the deamon");
                    log4.Debug("problemCount is " + problemCount.ToString());
                }
                else
                {
                    exchArgs.UseRemote = 0;
                    link.KillPowerShell(exchArgs, ShellType.ExchangeInProc);
                }
                Thread.Sleep(30 * 1000);
                // Clearing the result and starting a new builder lets the retry's output replace
                // the failed attempt instead of being appended to it.
                result.Clear();
                oldMessage = new StringBuilder();
                // The next loop test reads the problemCount this attempt leaves. Success resets it
                // to 0, and 3 or more stops the loop.
                result = getExchangeMessageQueueInfos(maxCountReceived, maxCountSend, maxFailed, maxPoisoned, maxDefer, maxSendMB, maxRecMB, interval, link, shellType, result);
            }
            return result;
        }




        /// <summary>
        /// Enqueues the embedded script with the connection arguments and waits for the queue. It
        /// then either updates problemCount for a retry or converts the JSON into Result values and
        /// report lines. Returns the possibly replaced Result.
        /// </summary>
        public Result getExchangeMessageQueueInfos(int maxCountReceived, int maxCountSend, int maxFailed, int maxPoisoned, int maxDefer, int maxSendMB, int maxRecMB, int interval, IContainerLink link, ShellType type, Result result)
        {
            // The local domain is the machine's DNS domain and shadows the domain field that holds
            // the user-supplied domain. Both are used below.
            string servername = "";
            string domain = "";
            try
            {
                //needed stuff data

                domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string hostName = Dns.GetHostName();
                // An empty server field is filled with the local host name here, and that change
                // persists for later calls and retries.
                if (server != string.Empty)
                {
                    hostName = server;
                }
                else
                {
                    server = hostName;
                }
                // Builds the FQDN shown in the report. Example: host "ex01" in domain "corp.local"
                // gives "ex01.corp.local". A host name that already contains the domain is kept as
                // is.
                if (!hostName.Contains(domain))
                {
                    servername = hostName + "." + domain;
                }
                else
                {
                    servername = hostName;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // The script comes from a manifest resource of this assembly, so the resource name
                // must match the embedded file's name.
                byte[] script = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeMessageOverviewAgent.ExchangeMessageOverview.ps1"));
                Dictionary<string, object> scriptArgs = new Dictionary<string, object>();

                ExchPSInitArgs pSInitArgs = new ExchPSInitArgs();
                pSInitArgs.AuthenticationMethod = this.authMethod;
                pSInitArgs.Domain = this.domain;
                pSInitArgs.Password = PowerShellAPI.Encrypt(this.password);

                // Uses the same suffix rule as restartHelper, so the retries and the kill target
                // the same server name as the query.
                if (!server.EndsWith("." + this.domain) && !server.EndsWith(domain))
                {
                    log4.Debug("used " + server + "." + domain + " for deamon");
                    pSInitArgs.Servername = server + "." + domain;
                }
                else
                {
                    pSInitArgs.Servername = server;
                }
                pSInitArgs.Username = username;

                // Only remote mode passes script arguments, the server name and useRemote = 1.
                // In-process runs get an empty argument dictionary.
                if (useRemotePowerShell)
                {
                    pSInitArgs.UseRemote = 1;
                    //optional remote powershell parameter
                    scriptArgs.Add("servername", this.server);
                    scriptArgs.Add("useRemote", 1);
                }
                else
                {
                    pSInitArgs.UseRemote = 0;
                }
                pSInitArgs.ExchangeVersion = this.exchangeVersion;
                PSResult psResult = new PSResult();

                // The wait event and the 6-minute timeout are given to the queue, which signals
                // the event and sets CurrentState when the run ends.
                psResult.WaitEvent = new ManualResetEvent(false);
                psResult.TimeoutInMinutes = 6;
                psResult = link.EnqueuePowerShell(this.agentGuid, script, scriptArgs, pSInitArgs, type, psResult);
                // A queue error returns Unknown at once. The counter is reset and no message is
                // added, so restartHelper does not retry this case.
                if (psResult.CurrentState == QueueStatus.Error)
                {
                    result.State = ResultState.Unknown;
                    problemCount = 0;
                    return result;
                }
                else if (psResult.CurrentState == QueueStatus.Waiting)
                {
                    try
                    {
                        log4.Debug("Estimated waiting time in minutes is: " + psResult.EstimatedWaitingTime.ToString());
                    }
                    catch (Exception)
                    {
                    }
                    if (!psResult.WaitEvent.WaitOne(1200000, true))
                    {
                        log4.Debug("ExchangeQueue: Timeout waitOne");
                        psResult.CurrentState = QueueStatus.Timeout;
                    }
                    // Below two earlier failures a timeout sets no state and no message and only
                    // raises the counter, so restartHelper retries. From two on it adds the
                    // timeout warning as well.
                    if (psResult.CurrentState == QueueStatus.Timeout || psResult.CurrentState == QueueStatus.CanceledByTimeout)
                    {
                        if (problemCount >= 2)
                        {
                            result.State = ResultState.Warning;
                            log4.Error("ExchangeMessageOverviewAgent, PowerShell result is: " + psResult.CurrentState.ToString());
                            oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                            result.addValue("timeOutScript", new ResultValue(ResultState.Warning));
                        }
                        problemCount++;
                    }
                    else
                    {
                        string jsonString = psResult.Result;
                        // Empty output, or output naming both OperationStopped and
                        // PSRemotingTransportException, is treated as a broken session. While the
                        // counter is 2 or less this returns Unknown for a retry. From 3 on it
                        // falls through to normal parsing.
                        if (string.IsNullOrEmpty(jsonString) || (jsonString.Contains("OperationStopped") && jsonString.Contains("PSRemotingTransportException")))
                        {
                            //try to restart 
                            if (problemCount <= 2)
                            {
                                problemCount++;
                                result.State = ResultState.Unknown;
                                return result;
                            }
                        }
                        // The count is saved before the reset so the null-data branch below can
                        // carry it on.
                        int previousCount = problemCount;
                        problemCount = 0;
                        // getErrorMsg returns a two-element array with the Result at [0] and the
                        // builder at [1]. Parsing continues only if it leaves the state at Ok.
                        object[] err = PScriptFuncs.getErrorMsg(jsonString, result, oldMessage);
                        result = (Result)err[0];
                        oldMessage = (StringBuilder)err[1];

                        //convert output into object
                        log4.Debug("MSG: " + jsonString);
                        if (result.State == ResultState.Ok)
                        {

                            try
                            {
                                SimplePSObject data = PowerShellAPI.convertJSONToSimpleObject(jsonString);

                                if (result.State == ResultState.Ok)
                                {
                                    if (data == null)
                                    {
                                        //try to restart 
                                        if (previousCount <= 2)
                                        {
                                            problemCount = previousCount + 1;
                                            result.State = ResultState.Unknown;
                                            return result;
                                        }
                                        result.State = ResultState.Warning;
                                        result.addValue("exPSError", new ResultValue(ResultState.Warning));
                                        oldMessage.AppendLine("--No information via powershell available!!");
                                        object[] reqRes = checkRequirements(link, agentGuid, server, username, password, this.domain, authMethod, result, oldMessage);
                                        result = (Result)reqRes[0];
                                        oldMessage = (StringBuilder)reqRes[1];
                                    }
                                    else
                                    {
                                        // Expects serverInfo and exPerfData as arrays and reads
                                        // only their first elements. A missing key or a wrong
                                        // shape throws and is reported as psProcessErr.
                                        JObject healthData = JObject.Parse(data.extraData.ToJsonString());

                                        //serverInfo
                                        JObject serverInfo = (JObject)((JArray)healthData["serverInfo"])[0];
                                        oldMessage.AppendLine("Server Information");
                                        oldMessage.AppendLine("---------------------------------");
                                        ResultValue resultValueServerInfo = new ResultValue(ResultState.Info);
                                        resultValueServerInfo.addValue("Roles", ((JValue)serverInfo["roles"]).Value.ToString());
                                        resultValueServerInfo.addValue("FQDN", servername);
                                        resultValueServerInfo.addValue("Version", ((JValue)serverInfo["version"]).Value.ToString());
                                        //add shortened version number
                                        try
                                        {
                                            // Example: "Version 15.1 (Build 2507.6)" loses
                                            // "Version" and is cut before "(", then trimmed to
                                            // "15.1". Without "(", IndexOf returns -1 and
                                            // Substring throws, so shortVers is simply omitted.
                                            string verToAdd = ((JValue)serverInfo["version"]).Value.ToString();
                                            string verRem = verToAdd.Replace("Version", "");
                                            verRem = verRem.Substring(0, verRem.IndexOf("(")).Trim();
                                            resultValueServerInfo.addValue("shortVers", verRem);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        result.addValue("serverInfo", resultValueServerInfo);
                                        oldMessage.AppendLine("FQDN:" + servername);
                                        oldMessage.AppendLine("Roles:" + ((JValue)serverInfo["roles"]).Value.ToString());
                                        oldMessage.AppendLine("Version:" + ((JValue)serverInfo["version"]).Value.ToString());
                                        oldMessage.AppendLine("");

                                        //mail traffic info
                                        oldMessage.AppendLine("Mail Statistics (of the last 24 hours)");
                                        ResultValue resultValueMailStat = new ResultValue(ResultState.Info);

                                        JObject exPerfData = (JObject)((JArray)healthData["exPerfData"])[0];
                                        // Each counter defaults to 0 when its key is missing or
                                        // its text does not parse, so a missing figure never
                                        // raises a warning.
                                        int msgRec = 0;
                                        try
                                        {
                                            msgRec = int.Parse(((JValue)exPerfData["msgReceived"]).Value.ToString());
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        int msgSent = 0;
                                        try
                                        {
                                            msgSent = int.Parse(((JValue)exPerfData["msgSent"]).Value.ToString());
                                        }
                                        catch (Exception)
                                        {
                                        }

                                        int msgFail = 0;
                                        try
                                        {
                                            msgFail = int.Parse(((JValue)exPerfData["msgFail"]).Value.ToString());
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        int msgPoison = 0;
                                        try
                                        {
                                            msgPoison = int.Parse(((JValue)exPerfData["msgPoison"]).Value.ToString());
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        long dataSend = 0;
                                        try
                                        {
                                            dataSend = long.Parse(((JValue)exPerfData["dataSent"]).Value.ToString());
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        long dataRec = 0;
                                        try
                                        {
                                            dataRec = long.Parse(((JValue)exPerfData["dataReceived"]).Value.ToString());
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        int msgDefer = 0;
                                        try
                                        {
                                            msgDefer = int.Parse(((JValue)exPerfData["msgDefer"]).Value.ToString());
                                        }
                                        catch (Exception)
                                        {
                                        }

                                        //custom states in case of error check again
                                        bool summaryError = false;
                                        // Each limit is strict: a count equal to its maximum is
                                        // reported OK.
                                        if (msgRec > maxCountReceived)
                                        {
                                            oldMessage.AppendLine("ERROR, Messages received: " + msgRec.ToString());
                                            result.State = ResultState.Warning;
                                            resultValueMailStat.addValue("recState", ResultState.Warning);
                                            summaryError = true;
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("OK, Messages received: " + msgRec.ToString());
                                            resultValueMailStat.addValue("recState", ResultState.Ok);
                                        }
                                        resultValueMailStat.addValue("recVal", msgRec);

                                        if (msgSent > maxCountSend)
                                        {
                                            oldMessage.AppendLine("ERROR, Messages sent: " + msgSent.ToString());
                                            result.State = ResultState.Warning;
                                            resultValueMailStat.addValue("sentState", ResultState.Warning);
                                            summaryError = true;
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("OK, Messages sent: " + msgSent.ToString());
                                            resultValueMailStat.addValue("sentState", ResultState.Ok);
                                        }
                                        resultValueMailStat.addValue("sentVal", msgSent);

                                        double percentageVal = 0;
                                        // Example: 190 sent and 10 failed gives 10 / 200 * 100 =
                                        // 5.0 %, and with maxFailed 4 that is a Warning. With no
                                        // sent or failed messages the ratio stays 0, which avoids
                                        // dividing by zero.
                                        if (msgFail + msgSent > 0)
                                        {
                                            percentageVal = Math.Round((((double)msgFail / (double)(msgSent + msgFail))) * 100, 1);
                                        }

                                        if (percentageVal > maxFailed)
                                        {
                                            result.State = ResultState.Warning;
                                            resultValueMailStat.addValue("failState", ResultState.Warning);
                                            oldMessage.AppendLine("ERROR, Message delivery failed ratio (sent to failed): " + percentageVal.ToString() + " % ( " + msgFail.ToString() + " of " + (msgFail + msgSent).ToString() + " )");
                                            summaryError = true;
                                        }
                                        else
                                        {
                                            resultValueMailStat.addValue("failState", ResultState.Ok);
                                            oldMessage.AppendLine("OK, Message delivery failed ratio (sent to failed): " + percentageVal.ToString() + " % ( " + msgFail.ToString() + " of " + (msgFail + msgSent).ToString() + " )");
                                        }
                                        resultValueMailStat.addValue("failVal", msgFail);
                                        // The percentage is stored as text, while sentTotal counts
                                        // both sent and failed messages as the denominator.
                                        resultValueMailStat.addValue("failValPerc", percentageVal.ToString());
                                        resultValueMailStat.addValue("sentTotal", msgFail + msgSent);

                                        if (msgPoison > maxPoisoned)
                                        {
                                            oldMessage.AppendLine("ERROR, Messages poisened: " + msgPoison.ToString());
                                            resultValueMailStat.addValue("poisState", ResultState.Warning);
                                            result.State = ResultState.Warning;
                                            summaryError = true;
                                        }
                                        else
                                        {
                                            resultValueMailStat.addValue("poisState", ResultState.Ok);
                                            oldMessage.AppendLine("OK, Messages poisened: " + msgPoison.ToString());
                                        }
                                        resultValueMailStat.addValue("poisVal", msgPoison);

                                        if (maxDefer != -1) //not throwing a warning when the threshold is set to -1
                                        {
                                            if (msgDefer > maxDefer)
                                            {
                                                oldMessage.AppendLine("ERROR, Messages defered: " + msgDefer.ToString());
                                                resultValueMailStat.addValue("deferState", ResultState.Warning);
                                                result.State = ResultState.Warning;
                                                summaryError = true;
                                            }
                                            else
                                            {
                                                resultValueMailStat.addValue("deferState", ResultState.Ok);
                                                oldMessage.AppendLine("OK, Messages defered: " + msgDefer.ToString());
                                            }
                                            // With maxDefer at -1 there is no defer state, no
                                            // defer value and no defer measurement at all. The
                                            // other measurements below are always written.
                                            resultValueMailStat.addValue("deferVal", msgDefer);
                                            result.MeasurementValues.setValue("Messages Defered 24 Hours", msgDefer);
                                        }
                                        result.MeasurementValues.setValue("Failed Messages 24 Hours", msgFail);
                                        result.MeasurementValues.setValue("Poisoned Messages 24 Hours", msgPoison);
                                        result.MeasurementValues.setValue("Messages Received 24 Hours", msgRec);
                                        result.MeasurementValues.setValue("Messages Sent 24 Hours", msgSent);

                                        //just summary
                                        if (summaryError)
                                        {
                                            resultValueMailStat.addValue("summaryState", ResultState.Warning);
                                        }
                                        else
                                        {
                                            resultValueMailStat.addValue("summaryState", ResultState.Ok);
                                        }

                                        result.addValue("perfData", resultValueMailStat);

                                        //fail infos of sender
                                        JArray failedArray = (JArray)exPerfData["Top3Failed"];
                                        // Entries are numbered in the report in list order. Only
                                        // entries with a non-empty sender name become
                                        // failSenderInfo values, each added under the same key.
                                        if (failedArray.Count > 0)
                                        {
                                            oldMessage.AppendLine();
                                            oldMessage.AppendLine("TOP 3 Failed Messages From Sender");
                                            int loopCount = 1;
                                            foreach (JObject failInfo in failedArray)
                                            {
                                                ResultValue resultV = new ResultValue(ResultState.Info);
                                                string senderName = ((JValue)failInfo["name"]).Value.ToString();
                                                string failVal = ((JValue)failInfo["count"]).Value.ToString();
                                                oldMessage.AppendLine("Nr." + loopCount.ToString() + ": " + senderName + " Fail count: " + failVal);
                                                if (!String.IsNullOrEmpty(senderName))
                                                {
                                                    resultV.addValue("name", senderName);
                                                    resultV.addValue("count", failVal);
                                                    result.addValue("failSenderInfo", resultV);
                                                }
                                                loopCount++;
                                            }
                                        }

                                        //mail traffic info
                                        oldMessage.AppendLine();
                                        oldMessage.AppendLine("Email Traffic Information");
                                        // Bytes are converted to MB with one decimal. Example:
                                        // 52,428,800 bytes / 1024 / 1024 = 50.0 MB.
                                        double recDataMB = Math.Round(((dataRec / 1024d) / 1024d), 1);
                                        double sendDataMB = Math.Round(((dataSend / 1024d) / 1024d), 1);
                                        ResultValue RecSendResult = new ResultValue(ResultState.Info);
                                        bool recSendSummaryError = false;
                                        //custom states in case of error
                                        if ((recDataMB > maxRecMB) && maxRecMB > -1)
                                        {
                                            recSendSummaryError = true;
                                            result.State = ResultState.Warning;
                                            oldMessage.AppendLine("ERROR, Received data is " + recDataMB.ToString() + " MB");
                                            RecSendResult.addValue("recDataState", ResultState.Warning);
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("OK, Received data is " + recDataMB.ToString() + " MB");
                                            RecSendResult.addValue("recDataState", ResultState.Ok);
                                        }
                                        RecSendResult.addValue("sentDataVal", sendDataMB);
                                        RecSendResult.addValue("recDataVal", recDataMB);

                                        if ((sendDataMB > maxSendMB) && maxSendMB > -1)
                                        {
                                            recSendSummaryError = true;
                                            result.State = ResultState.Warning;
                                            oldMessage.AppendLine("ERROR, Sent data is " + sendDataMB.ToString() + " MB");
                                            RecSendResult.addValue("sentDataState", ResultState.Warning);
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("OK, Sent data is " + sendDataMB.ToString() + " MB");
                                            RecSendResult.addValue("sentDataState", ResultState.Ok);
                                        }

                                        if (recSendSummaryError)
                                        {
                                            RecSendResult.addValue("summaryState", ResultState.Warning);
                                        }
                                        else
                                        {
                                            RecSendResult.addValue("summaryState", ResultState.Ok);
                                        }

                                        result.addValue("trafficInfo", RecSendResult);

                                        //add MeasurementValues
                                        result.MeasurementValues.setValue("Sent data MB", sendDataMB);
                                        result.MeasurementValues.setValue("Received data MB", recDataMB);


                                        //accountList
                                        oldMessage.AppendLine();
                                        oldMessage.AppendLine("TOP 5 Mailbox users");
                                        // Mailbox sizes are cut before "(" when both parentheses
                                        // are present. Example: "1.2 GB (1,288,490,188 bytes)"
                                        // becomes "1.2 GB ". Entries with a blank name are
                                        // skipped.
                                        foreach (JObject entry in (JArray)exPerfData["SizeList"])
                                        {
                                            ResultValue resultV = new ResultValue(ResultState.Info);
                                            string userName = ((JValue)entry["name"]).Value.ToString();
                                            string size = ((JValue)entry["Size"]).Value.ToString();
                                            if (userName.Trim() != string.Empty)
                                            {
                                                if (size.Contains("(") && size.Contains(")"))
                                                {
                                                    size = size.Substring(0, size.IndexOf("("));
                                                }
                                                oldMessage.AppendLine("Mailbox: " + userName + " , Size: " + size);
                                                resultV.addValue("name", userName);
                                                resultV.addValue("size", size);
                                                result.addValue("topMBs", resultV);
                                            }
                                        }

                                        //logonList
                                        oldMessage.AppendLine();
                                        oldMessage.AppendLine("TOP 5 Mailboxes not used");
                                        foreach (JObject entry in (JArray)exPerfData["LogonList"])
                                        {
                                            ResultValue resultV = new ResultValue(ResultState.Info);
                                            string mailboxName = ((JValue)entry["name"]).Value.ToString();
                                            string time = ((JValue)entry["LastLogon"]).Value.ToString();
                                            if (mailboxName.Trim() != string.Empty)
                                            {
                                                // An empty LastLogon string is reported as "never".
                                                if (time == string.Empty)
                                                {
                                                    time = "never";
                                                }
                                                oldMessage.AppendLine("Mailbox: " + mailboxName + " , Last login time: " + time);
                                                resultV.addValue("name", mailboxName);
                                                resultV.addValue("LastLogon", time);
                                                result.addValue("topNotUsed", resultV);
                                            }
                                        }

                                        //accepted domains now with MX resolver funcs
                                        try
                                        {
                                            // For each accepted domain, looks up its MX hosts and
                                            // resolves each host to its addresses. An error in
                                            // this whole block is only logged, and values already
                                            // added stay in the result.
                                            foreach (Newtonsoft.Json.Linq.JToken jToken in ((JArray)healthData["Domains"]))
                                            {
                                                string domainName = ((JValue)(((JObject)jToken)["domainName"])).Value.ToString();
                                                ResultValue resultV = new ResultValue(ResultState.Info);
                                                resultV.addValue("name", domainName);

                                                try
                                                {
                                                    List<string> mxEntries = DnsMx.GetMXRecords(domainName);
                                                    foreach (string entry in mxEntries)
                                                    {
                                                        JObject jobj = new JObject();
                                                        jobj.Add("name", entry);
                                                        try
                                                        {
                                                            JArray ips = new JArray();
                                                            // If resolving one MX host throws, its object is
                                                            // still added without an "ips" array.
                                                            foreach (IPAddress ipAdr in Dns.GetHostAddresses(entry))
                                                            {
                                                                JObject ip = new JObject();
                                                                ip.Add("ip", ipAdr.ToString());
                                                                ips.Add(ip);
                                                            }
                                                            jobj.Add("ips", ips);
                                                        }
                                                        catch (Exception)
                                                        {
                                                        }
                                                        resultV.addValue("mxEntries", jobj);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // If the MX lookup for a domain fails, an empty
                                                    // mxEntries object is added so the domain still
                                                    // appears.
                                                    log4.Error("entry:  " + domainName, ex);
                                                    try
                                                    {
                                                        resultV.addValue("mxEntries", new JObject());
                                                    }
                                                    catch (Exception)
                                                    {
                                                    }
                                                }
                                                result.addValue("acceptedDomains", resultV);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            log4.Error("Exchange MessageOverview, new MX Resolver funcs failed", ex);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Exchange MessageOverview  powershell handle api results", ex);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.Warning;
                                result.addValue("psProcessErr", new ResultValue(ResultState.Warning));
                            }
                        }
                    }
                }
                else if (problemCount <= 2)
                {
                    log4.Debug("Queue State is: " + psResult.CurrentState.ToString());
                    log4.Debug("counted problemcount because of an queue state problem (other)");
                    problemCount++;
                    result.State = ResultState.Unknown;
                }
                else
                {
                    log4.Debug("Queue State is: " + psResult.CurrentState.ToString());
                    result.State = ResultState.Warning;
                    result.addValue("exPSError", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--No information via powershell available!!");
                    object[] reqRes = checkRequirements(link, agentGuid, server, username, password, this.domain, authMethod, result, oldMessage);
                    result = (Result)reqRes[0];
                    oldMessage = (StringBuilder)reqRes[1];
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the enqueue or parse path becomes exPSError.
                // problemCount is not changed here.
                log4.Error("ExchangeMessageOverview in powerShell funcs", ex);
                result.State = ResultState.Warning;
                result.addValue("exPSError", new ResultValue(ResultState.Warning));
                oldMessage.AppendLine("--No information via powershell available!!");
            }
            return result;
        }

        /// <summary>
        /// Runs the Exchange requirements test and appends its findings. Returns the same result
        /// and builder in a two-element array, Result at [0] and StringBuilder at [1], which the
        /// callers unpack.
        /// </summary>
        private object[] checkRequirements(IContainerLink link, string agentGuid, string server, string username, string password, string domain, string authMethod, Result result, StringBuilder oldMessage)
        {
            object[] returnObj = new object[2];
            RequirementsResult reqResult = QuaneVex.Agents.Helpers.Windows.PowerShell.PSRequirements.testForExchangeRequirements(link, agentGuid, server, username, password, domain, authMethod);
            ResultValue resultVal = new ResultValue();
            // When requirements are not met the state becomes Warning and each set flag adds its
            // own value and line, so several can appear together. All of them are grouped under
            // reqTestInfo.
            if (!reqResult.Fullfilled)
            {
                result.State = ResultState.Warning;
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");
                if (reqResult.ScriptExecutionErr)
                {
                    resultVal.addValue("scriptExecErr", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }
                if (reqResult.CredentialErr)
                {
                    resultVal.addValue("credErr", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                    oldMessage.AppendLine("---------Also consider that the credentials are only required for Exchange 2013 and newer systems");
                }
                if (reqResult.RemoteHostNotAvailable)
                {
                    resultVal.addValue("hostNotAvail", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! Please make sure that the servername is correct and the WinRM services are working properly (or support the given authentication method). You can verify this by running winrm quickconfig on the system.");
                }
                if (reqResult.AddInsNotLoadedOrFound)
                {
                    resultVal.addValue("modNotAvail", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--ERROR: The exchange commands were not available! Please make sure that this sensor is created on an exchange system. If so, make sure all entered settings are correct and the exchange snapins are available (Does the Exchange Management shell work?).");
                }
                if (reqResult.UnknownError)
                {
                    resultVal.addValue("unknown", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an exchange system. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }
                result.addValue("reqTestInfo", resultVal);
            }
            else
            {
                // When requirements are met, result.State is left untouched. Only an info block is
                // added, about the script execution policy or about all checks passing.
                if (reqResult.ScriptExecutionErr)
                {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    resultVal.addValue("scriptExecErr", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                    result.addValue("reqTestInfo", resultVal);
                }
                else
                {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    resultVal.addValue("successfull", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                    oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other Exchange related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                    oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                    result.addValue("reqTestInfo", resultVal);
                }
            }
            returnObj[0] = result;
            returnObj[1] = oldMessage;
            return returnObj;
        }

        /// <summary>
        /// Reads Exchange server objects from the Active Directory configuration partition and
        /// picks the one matching the server field, or the local host when that field is empty. It
        /// then maps the object's serialNumber text to a version year, or -1.
        /// </summary>
        public int getExchangeServerVersion()
        {
            int versionFromServer = -1;
            string versionString = "";
            try
            {
                string currDomain = Domain.GetCurrentDomain().ToString();
                // rootDSE supplies configurationNamingContext, which names the partition that the
                // second entry and the searcher use as their search base.
                using (DirectoryEntry directoryEntry = new DirectoryEntry(string.Format("LDAP://{0}/rootDSE", currDomain)))
                using (DirectoryEntry configurationEntry = new DirectoryEntry(string.Format("LDAP://{0}/{1}", currDomain, directoryEntry.Properties["configurationNamingContext"].Value.ToString())))
                using (DirectorySearcher ds = new DirectorySearcher(configurationEntry, "(&(objectClass=msExchExchangeServer))"))
                {
                    SearchResultCollection collection = ds.FindAll();
                    log4.Debug("ad detection results: " + collection.Count.ToString());
                    foreach (SearchResult sr in collection)
                    {
                        DirectoryEntry exEntry = sr.GetDirectoryEntry();
                        if (server != String.Empty)
                        {
                            string name = exEntry.Properties["name"].Value.ToString();
                            // Only the first label of the server name is compared,
                            // case-insensitively. Example: "EX01.corp.local" matches an object
                            // named "ex01". The first match ends the search.
                            if (name.ToLower().Equals(server.Split('.')[0].ToLower()))
                            {
                                versionString = exEntry.Properties["serialNumber"].Value.ToString();
                                log4.Debug("versionString bitch: " + versionString);
                                break;
                            }
                        }
                        else
                        {
                            if (exEntry.Properties["name"].Value.ToString().ToLower().Equals(Dns.GetHostName().ToLower()))
                            {
                                versionString = exEntry.Properties["serialNumber"].Value.ToString();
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
                // If the lookup fails, this fallback contains "8.3", so the mapping below yields
                // 2007.
                versionString = "8.3.083.6";
            }
            try
            {
                try
                {
                    // The text from "(" on is removed before matching. Example: "Version 14.3
                    // (Build 123.4)" becomes "Version 14.3 ".
                    if(versionString.Contains("("))
                    {
                        versionString = versionString.Remove(versionString.IndexOf("("));
                    }
                }
                catch (Exception)
                {
                }
                // Matching uses substring tests in this order, and the first hit wins. Example:
                // "Version 14.3 " gives 2010. A string with none of the listed numbers gives -1,
                // which the caller's switch reports as unsupported.
                if (versionString.Contains("6.5"))
                {
                    versionFromServer = 2003;
                }
                else if (versionString.Contains("8.0") || versionString.Contains("8.1") || versionString.Contains("8.2") || versionString.Contains("8.3"))
                {
                    versionFromServer = 2007;
                }
                else if (versionString.Contains("14.0") || versionString.Contains("14.1") || versionString.Contains("14.2") || versionString.Contains("14.3"))
                {
                    versionFromServer = 2010;
                }
                else if (versionString.Contains("15.0") || versionString.Contains("15.1") || versionString.Contains("15.2") || versionString.Contains("15.3"))
                {
                    versionFromServer = 2013;
                }
                else if (versionString.Contains("16.0") || versionString.Contains("16.1") || versionString.Contains("16.2") || versionString.Contains("16.3"))
                {
                    versionFromServer = 2014;
                }
                else
                {
                    versionFromServer = -1;
                }
            }
            catch (Exception)
            {
            }
            return versionFromServer;
        }
    }
}
