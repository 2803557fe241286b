/*
 * Checks the health of a Datacore storage system through its REST service and fills a Result with
 * an overall state, structured values and a readable text report. getDatacoreHealth pings the REST
 * host and then queries servers. Only if the state is still OK does it query pools, ports, alerts,
 * monitors and virtual disks, in that order, passing the same Result through each step, and any
 * step may set it to Critical. Every step appends to the shared oldMessage builder, which is reset
 * at the start of a run and copied into Result.Message at the end, so two runs on one instance at
 * the same time would mix their text. All HTTP traffic goes through getDatacoreRestAPIResult, and
 * most callers retry once after a 30-second pause when the reply is empty. The public getPorts,
 * getMonitors and getVDisks methods instead return name-to-state dictionaries and log, rather than
 * raise, their errors.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.Agents.Helpers.OCC;
using RestSharp;

namespace QuaneVex.Agents.DatacoreHealthAgent
{
    /// <summary>
    /// Apart from constant settings, the only state kept between method calls is the oldMessage
    /// builder, so one instance produces one report per run of getDatacoreHealth.
    /// </summary>
    public class DatacoreFuncs
    {
        /// <summary>
        /// The logger is keyed to the DatacoreHealthAgent type, so entries from this class appear
        /// under that agent's logger name; every failure here is logged at Debug level only.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DatacoreHealthAgent));
        private readonly string REST_API_URL = "http://{0}/RestService/";
        private readonly string REST_API_URL_SSL = "https://{0}/RestService/";
        /// <summary>
        /// Pause in milliseconds (30 seconds) before the single retry that callers make when a REST
        /// reply comes back empty.
        /// </summary>
        private readonly int RETRYSLEEP = 30000;
        /// <summary>
        /// Report text shared by all private check methods; each check appends its own section, so
        /// the order of calls in getDatacoreHealth is the order of sections in the final message.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();


        // main function 
        public Result getDatacoreHealth(string host, string username, string password, bool useHTTPs, string restHost,
            double maxUsage, string ignoredPortsRAW, string ignoredMonitorsRAW, string ignoredVDisksRAW, bool ignoreRedundancy, string reportLevel, bool ignoreOptimizations,
            Result result)
        {
            // The builder is replaced rather than cleared so each run starts with only the header,
            // and every private check must run after this point because they all append to the
            // field.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Datacore Health");
            oldMessage.AppendLine("----------------------------------");

            // The pool check later stores one percentage per pool in these measurement values
            // under the key "<caption> Usage".
            result.MeasurementValues = new MeasurementValues(maxUsage, MeasurementUnit.percent);

            // Each raw list is parsed once here and later matched by exact string Contains,
            // against port captions, monitor IDs and virtual disk aliases respectively.
            List<string> ignoredPorts = OCCRemoteListParser.parseRemoteList(ignoredPortsRAW);
            List<string> ignoredMonitors = OCCRemoteListParser.parseRemoteList(ignoredMonitorsRAW);
            List<string> ignoredVDisks = OCCRemoteListParser.parseRemoteList(ignoredVDisksRAW);

            try
            {

                // A failed ping marks the result Critical and skips every REST query, so an
                // unreachable host yields only the pingFail value and this short message.
                if (!Network.pingDevice(restHost, 2, 5000))
                {
                    oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                    result.addValue("pingFail", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;

                } else
                {
                    // The server query acts as a gate: a timeout, a credential error or a parse
                    // failure sets the state to Critical and the five later checks are skipped.
                    // The caller must pass a Result whose state is OK, because getServerInfo
                    // parses nothing and the later checks never run otherwise.
                    result = getServerInfo(host, username, password, useHTTPs, restHost, result);
                    if (result.State == ResultState.OK) {
                        // These steps run in sequence and each one only ever raises the state to
                        // Critical. A failure in one step is caught inside that step, so the
                        // following steps still run and add their own sections.
                        result = getPoolInfo(host, username, password, useHTTPs, restHost, maxUsage, result);
                        result = getPortInfo(host, username, password, useHTTPs, restHost, ignoredPorts, result);
                        result = getAlerts(host, username, password, useHTTPs, restHost, reportLevel, result);
                        result = getMonitors(host, username, password, useHTTPs, restHost, ignoredMonitors, reportLevel, ignoreOptimizations, result);
                        result = getVirtualDisksInfo(ignoreRedundancy, host, username, password, useHTTPs, restHost, ignoredVDisks, result);
                    }

                }



            }
            catch (Exception ex)
            {
                // Each check catches its own exceptions, so this handler mainly sees failures from
                // the ping call or from code between the checks.
                log4.Debug("Datacore Health unknown error", ex);

                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;

                oldMessage.AppendLine("--ERROR: An unknown error has occured during the execution of our Datacore check!");
            }


            // The message is assigned on every path, including ping failure and the catch above,
            // so the report always ends with whatever sections were written before the stop.
            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Reads the "servers" resource, flags timeout and credential errors, and on success adds
        /// an Info value listing each server's caption and product version. It also prints these to
        /// the report.
        /// </summary>
        private Result getServerInfo(string host, string username, string password, bool useHTTPs, string restHost, Result result)
        {
            string resultStr = string.Empty;
            try
            {

                // One retry after RETRYSLEEP when the first reply is empty; a second empty reply
                // is not checked here and makes JArray.Parse throw below, which ends in the
                // unknownSrvErr branch.
                resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "servers");
                if (string.IsNullOrEmpty(resultStr))
                {
                    Thread.Sleep(RETRYSLEEP);
                    resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "servers");
                }

                // getDatacoreRestAPIResult returns the literal text "timeout" when the request
                // timed out; the test is a substring match on the whole reply body.
                if (resultStr.Contains("timeout"))
                {
                    result.State = ResultState.Critical;
                    result.addValue("timeout", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: Timeout occured. Please make sure that the Datacore host and your username data ( it could be possible that the domain is required, domain\\username ) is correct!");

                }

                // On the plain HTTP path the body of an error response is returned as is, so this
                // text can match it. On the HTTPS path a non-timeout error yields an empty string,
                // so a rejected login there ends in the parse failure and unknownSrvErr instead.
                if (resultStr.Contains("Invalid credentials"))
                {
                    result.State = ResultState.Critical;
                    result.addValue("credErr", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: The password seems to be invalid. Please enter correct authentication data");
                }

                // Parsing happens only while the state is still OK, so after a timeout or
                // credential error the reply text is never treated as JSON.
                if (result.State == ResultState.OK)
                {


                    // The reply must be a JSON array of server objects; an array with no entries
                    // leaves the state OK and adds no "servers" value.
                    JArray ja = JArray.Parse(resultStr);
                    List<ResultValue> serverList = new List<ResultValue>();

                    foreach (JObject obj in ja)
                    {
                        //Server
                        ResultValue serverResVal = new ResultValue(ResultState.Info);

                        // Casting a missing property to JValue gives null, and reading Value then
                        // throws, so one server lacking ExtendedCaption or ProductVersion sends
                        // the whole check to the catch block.
                        string srvCaption = ((JValue)obj["ExtendedCaption"]).Value.ToString();
                        string productVersion = ((JValue)obj["ProductVersion"]).Value.ToString();

                        serverResVal.addValue("caption", srvCaption);
                        serverResVal.addValue("version", productVersion);
                        serverList.Add(serverResVal);

                        oldMessage.AppendLine("--- Server: " + srvCaption);
                        oldMessage.AppendLine("--- Product version: " + productVersion);
                        oldMessage.AppendLine();
                    }

                    // All servers are grouped under one "servers" value, each added under the
                    // repeated key "items".
                    if (serverList.Count > 0)
                    {
                        ResultValue srvOVVal = new ResultValue(ResultState.Info);
                        serverList.ForEach(srv => {
                            srvOVVal.addValue("items", srv);
                        });

                        result.addValue("servers", srvOVVal);
                    }

                }

            }
            catch (Exception ex)
            {
                log4.Debug("Server Info failed", ex);
                log4.Debug("RAW Response: " + resultStr);

                result.addValue("unknownSrvErr", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("--ERROR: Server information not available!");
                result.State = ResultState.Critical;
            }

            return result;

        }

        /// <summary>
        /// Reads the "pools" resource and, for each pool, checks presence status, pool status,
        /// logical disks in error and usage against maxUsage. It records per-pool values, a summary
        /// with the count of passing pools, and a usage measurement per pool.
        /// </summary>
        private Result getPoolInfo(string host, string username, string password, bool useHTTPs, string restHost, double maxUsage, Result result)
        {
            string resultStr = string.Empty;
            try
            {


                // No timeout or credential test is made here; getDatacoreHealth only reaches this
                // method after getServerInfo passed those tests.
                resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "pools");

                if (string.IsNullOrEmpty(resultStr))
                {
                    log4.Debug("No data received in getPoolInfo. Retry.");
                    Thread.Sleep(RETRYSLEEP);
                    resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "pools");
                }


                // An empty reply after the retry makes Parse throw, which is reported as
                // unknownPoolErr rather than as "no pools".
                JArray ja = JArray.Parse(resultStr);


                oldMessage.AppendLine("Pool Overview");
                oldMessage.AppendLine("----------------------------------------");

                // A valid but empty array means the system reports no pools at all, and that alone
                // makes the result Critical.
                if (ja.Count == 0)
                {
                    result.State = ResultState.Critical;
                    result.addValue("noPoolsFnd", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("---ERROR: No pools found!");
                }
                else
                {
                
                    // poolSuccCheck counts pools for which poolcheckFailed stays false. Only
                    // presence and usage failures set that flag; a bad pool status sets the result
                    // Critical directly and leaves the count unchanged.
                    List<ResultValue> poolList = new List<ResultValue>();
                    int poolSuccCheck = 0;

                    foreach (JObject obj in ja)
                    {
                        ResultValue pResVal = new ResultValue();
                        bool poolcheckFailed = false;



                        string caption = ((JValue)obj["ExtendedCaption"]).Value.ToString();
                        string id = ((JValue)obj["Id"]).Value.ToString();
                        // PresenceStatus and PoolStatus arrive as integer codes and are cast to
                        // the local enums; int.Parse throws on a non-numeric value, which aborts
                        // the remaining pools.
                        PrecenseStatus presStat = (PrecenseStatus)(int.Parse(((JValue)obj["PresenceStatus"]).Value.ToString()));
                        DiskPoolStatus poolStat = (DiskPoolStatus)(int.Parse(((JValue)obj["PoolStatus"]).Value.ToString()));

                        oldMessage.AppendLine("---Check on " + caption);
                        pResVal.addValue("caption", caption);

                        if (presStat != PrecenseStatus.Present)
                        {
                            result.State = ResultState.Critical;
                            pResVal.addValue("presState", ResultState.Critical);
                            oldMessage.AppendLine("-----ERROR: Presence state is " + presStat.ToString());
                            poolcheckFailed = true;
                        }
                        else
                        {
                            pResVal.addValue("presState", ResultState.OK);
                            oldMessage.AppendLine("-----OK: Presence state is " + presStat.ToString());
                        }
                        pResVal.addValue("presStateStr", presStat.ToString());

                        if (poolStat != DiskPoolStatus.OK)
                        {
                            result.State = ResultState.Critical;
                            pResVal.addValue("poolState", ResultState.Critical);
                            oldMessage.AppendLine("-----ERROR: Disk pool status is " + poolStat.ToString());
                        }
                        else
                        {
                            pResVal.addValue("poolState", ResultState.OK);
                            oldMessage.AppendLine("-----OK: Disk pool status is " + poolStat.ToString());
                        }
                        pResVal.addValue("poolStateStr", poolStat.ToString());

                        // One extra request per pool. That helper logs and swallows its own errors
                        // and returns an empty list, so a failed lookup there shows up as no bad
                        // logical disks. Disks it does return are listed under "badLogicalDisks"
                        // but do not change the result state or poolcheckFailed.
                        List<LogicalPoolDisk> logicalErrorDisks = getLogicalPoolDisksInErrorState(host, username, password, useHTTPs, restHost, id);
                        if (logicalErrorDisks.Count > 0)
                        {
                            foreach (LogicalPoolDisk lpd in logicalErrorDisks)
                            {
                                ResultValue lpdRVal = new ResultValue(ResultState.Critical);
                                lpdRVal.addValue("caption", lpd.ExtendedCaption);
                                lpdRVal.addValue("diskStateStr", lpd.DiskStatus.ToString());
                                lpdRVal.addValue("diskFailureStr", lpd.DiskFailure.ToString());
                                pResVal.addValue("badLogicalDisks", lpdRVal);

                                oldMessage.AppendLine("--------Logical Disk " + lpd.ExtendedCaption);
                                oldMessage.AppendLine("-----------Status: " + lpd.DiskStatus.ToString());
                                oldMessage.AppendLine("-----------Failure: " + lpd.DiskFailure.ToString());
                            }
                        }



                        // retrievePerformance already makes two requests six seconds apart. Only
                        // if its final reply is empty does this wait RETRYSLEEP and ask once more,
                        // so a slow pool can cost well over 30 seconds.
                        string perfStr = retrievePerformance(host, username, password, useHTTPs, restHost, id);
                        if (string.IsNullOrEmpty(perfStr))
                        {
                            Thread.Sleep(RETRYSLEEP);
                            perfStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "performance/" + id);
                        }

                        JArray perfJA = JArray.Parse(perfStr);

                        // Only the first element of the performance array is read; an empty array
                        // throws here and the catch block ends the whole pool check, leaving
                        // "pools" unset.
                        JObject capObj = (JObject)perfJA[0];

                        double bytesTotal = double.Parse(((JValue)capObj["BytesTotal"]).Value.ToString());
                        double bytesAllocated = double.Parse(((JValue)capObj["BytesAllocated"]).Value.ToString());

                        // Usage is allocated bytes over total bytes as a whole percentage; for
                        // example 750 of 1000 gives 75. Math.Round with zero digits rounds halves
                        // to even, so 72.5 becomes 72. A total of zero gives NaN when nothing is
                        // allocated and Infinity otherwise.
                        double poolUsage = System.Math.Round(bytesAllocated / bytesTotal * 100, 0);

                        // The comparison is strict, so usage equal to maxUsage passes; with
                        // maxUsage 80 a pool at 80 is OK and one at 81 is Critical. A NaN usage
                        // compares false and is reported OK.
                        if (poolUsage > maxUsage)
                        {
                            poolcheckFailed = true;
                            result.State = ResultState.Critical;
                            pResVal.addValue("usageState", ResultState.Critical);
                            oldMessage.AppendLine("-----ERROR: Usage is " + poolUsage.ToString() + "%");
                        }
                        else
                        {
                            pResVal.addValue("usageState", ResultState.OK);
                            oldMessage.AppendLine("-----OK: Usage is " + poolUsage.ToString() + "%");
                        }
                        pResVal.addValue("usageInPerc", poolUsage);
                        // The measurement key uses the pool caption.
                        result.MeasurementValues.setValue(caption + " Usage", poolUsage);

                        if (!poolcheckFailed)
                        {
                            poolSuccCheck++;
                        }



                        poolList.Add(pResVal);
                        oldMessage.AppendLine();

                    }

                    ResultValue poolOVVal = null;

                    // The overview is Critical as soon as one pool failed its presence or usage
                    // check; for example 3 pools with 2 passing gives succCnt 2 and a Critical
                    // overview.
                    if (poolSuccCheck != poolList.Count)
                    {
                        result.State = ResultState.Critical;
                        poolOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        poolOVVal = new ResultValue(ResultState.OK);
                    }

                    poolOVVal.addValue("succCnt", poolSuccCheck);
                    poolList.ForEach(item => {
                        poolOVVal.addValue("items", item);
                    });


                    // The "pools" value is added only after every pool was processed; an exception
                    // midway leaves the report text for earlier pools but no "pools" value.
                    result.addValue("pools", poolOVVal);

                }

            }
            catch (Exception ex)
            {
                log4.Debug("Pool Info failed", ex);
                log4.Debug("RAW Response: " + resultStr);

                result.addValue("unknownPoolErr", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("--ERROR: Pool information not available!");
                result.State = ResultState.Critical;
            }

            return result;
        }

        /// <summary>
        /// Reads iSCSI and Fibre Channel ports, skips the captions in ignoredPorts, and marks each
        /// remaining port OK or Critical by its Connected flag. It then adds a summary with the
        /// count of connected ports.
        /// </summary>
        private Result getPortInfo(string host, string username, string password, bool useHTTPs, string restHost, List<string> ignoredPorts, Result result)
        {
            string resultStr = string.Empty;
            string resultFCStr = string.Empty;
            try
            {

                // The iSCSI list is fetched and parsed before the FC list, so a parse failure on
                // it stops the check before any FC request is made.
                resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "ports/iscsi");
                if (string.IsNullOrEmpty(resultStr))
                {
                    log4.Debug("No data received in getPortInfo(ports/iscsi). Retry.");
                    Thread.Sleep(RETRYSLEEP);
                    resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "ports/iscsi");
                }

                JArray ja = JArray.Parse(resultStr);


                // This request gets the same single retry; its raw text is kept in its own
                // variable so the catch block can log both replies.
                resultFCStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "ports/fc");
                if (string.IsNullOrEmpty(resultFCStr))
                {
                    log4.Debug("No data received in getPortInfo (ports/fc). Retry.");
                    Thread.Sleep(RETRYSLEEP);
                    resultFCStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "ports/fc");
                }

                JArray jaFC = JArray.Parse(resultFCStr);

                // The merged array lists iSCSI ports first, then FC ports, and that is the order
                // they appear in the report.
                JArray both = new JArray(ja.Union(jaFC));


                oldMessage.AppendLine("Port Overview");
                oldMessage.AppendLine("----------------------------------------");

                // Only an empty merged list is Critical here. If every port is in ignoredPorts,
                // portList stays empty, succCheck 0 equals the count 0, and the overview is OK
                // with no items.
                if (both.Count == 0)
                {
                    result.State = ResultState.Critical;
                    result.addValue("noPortsFnd", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("---ERROR: No ports found!");
                } else
                {
                    int succCheck = 0;
                    List<ResultValue> portList = new List<ResultValue>();



                    // Each entry must be a JSON object; any other token type fails the cast and
                    // sends the check to the catch block.
                    foreach (JObject obj in both)
                    {
                        ResultValue resVal = null;

                        string extCaption = ((JValue)obj["ExtendedCaption"]).Value.ToString();

                        // Ignoring is by exact, case-sensitive match on ExtendedCaption, and
                        // ignored ports are neither counted nor written to the report.
                        if (!ignoredPorts.Contains(extCaption))
                        {
                            string isCon = ((JValue)obj["Connected"]).Value.ToString();



                            string conStr = "connected";
                            // A JSON boolean true turns into "True" through ToString, so lowering
                            // it matches; any other value, including false or a missing-but-null
                            // value, counts as not connected.
                            if (isCon.ToLower() != "true")
                            {
                                conStr = "not connected";

                                result.State = ResultState.Critical;
                                resVal = new ResultValue(ResultState.Critical);
                                oldMessage.AppendLine("---ERROR: Port " + extCaption + " is " + conStr);
                            }
                            else
                            {
                                succCheck++;

                                resVal = new ResultValue(ResultState.OK);
                                // The isCon value is written only for connected ports, so its
                                // absence marks a port that is not connected.
                                resVal.addValue("isCon", 1);
                                oldMessage.AppendLine("---OK: Port " + extCaption + " is " + conStr);
                            }
                            resVal.addValue("caption", extCaption);


                            portList.Add(resVal);
                            oldMessage.AppendLine();
                        }

                    }

                    ResultValue portOVVal = null;

                    // Any non-ignored port that is not connected makes the overview Critical; for
                    // example 4 kept ports with 3 connected gives succCnt 3.
                    if (succCheck != portList.Count)
                    {
                        result.State = ResultState.Critical;
                        portOVVal = new ResultValue(ResultState.Critical);
                    } else
                    {
                        portOVVal = new ResultValue(ResultState.OK);
                    }

                    portOVVal.addValue("succCnt", succCheck);
                    portList.ForEach(item => {
                        portOVVal.addValue("items", item);
                    });

                    result.addValue("ports", portOVVal);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Port Info failed", ex);
                log4.Debug("RAW Response getPortInfo(ports/iscsi): " + resultStr);
                log4.Debug("");
                log4.Debug("RAW Response getPortInfo(ports/fc): " + resultFCStr);

                result.addValue("unknownPortErr", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("--ERROR: Port information not available!");
                result.State = ResultState.Critical;
            }

            return result;

        }

        /// <summary>
        /// Reads the "alerts" resource and reports each alert that passes the report-level filter
        /// and still needs acknowledgement. Every reported alert makes the result Critical, and
        /// when none qualify an OK noAlerts value is added.
        /// </summary>
        private Result getAlerts(string host, string username, string password, bool useHTTPs, string restHost, string reportLevel, Result result)
        {
            string resultStr = string.Empty;
            try
            {
                oldMessage.AppendLine("Alert Overview");
                oldMessage.AppendLine("----------------------------");


                resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "alerts");
                if (string.IsNullOrEmpty(resultStr))
                {
                    log4.Debug("No data received in getAlerts. Retry.");
                    Thread.Sleep(RETRYSLEEP);
                    resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "alerts");
                }

                JArray ja = JArray.Parse(resultStr);

                int alertCnt = 0;
                List<ResultValue> alertList = new List<ResultValue>();
                foreach (JObject alertObj in ja)
                {
                    // The alert level arrives as an integer code and is cast to LogLevel before
                    // filtering.
                    LogLevel logLevel = (LogLevel)(int.Parse(((JValue)alertObj["Level"]).Value.ToString()));



                    // skipDueToReportLevel returns true for levels to hide, so this block runs for
                    // Error alerts always and for Warning alerts only when reportLevel is exactly
                    // "warning".
                    if (!skipDueToReportLevel(logLevel, reportLevel))
                    {
                        // Alerts already marked as not needing acknowledgement are dropped even at
                        // a reportable level; any other value, such as "true", keeps the alert.
                        if (((JValue)alertObj["NeedsAcknowledge"]).Value.ToString().ToLower() == "false")
                        {
                            continue;
                        }

                        alertCnt++;

                        // No distinction is made between warning and error alerts here: once an
                        // alert is reported the result becomes Critical.
                        result.State = ResultState.Critical;
                        ResultValue alertVal = new ResultValue(ResultState.Critical);

                        // Json.NET by default turns ISO date strings into DateTime while parsing,
                        // which is what this cast relies on; a TimeStamp kept as a plain string
                        // would fail the cast and end the alert check in the catch block.
                        DateTime timeStamp = ((DateTime)((JValue)alertObj["TimeStamp"]).Value);
                        string machineName = ((JValue)alertObj["MachineName"]).Value.ToString();

                        
                        // MessageData is optional. When it is missing the JArray cast gives null
                        // and the foreach throws, and when an element is not a JValue the cast
                        // throws; both are caught here, leaving data null so the text is used
                        // unformatted.
                        object[] data = null;
                        try
                        {
                            JArray dataJA = (JArray)alertObj["MessageData"];
                            List<object> dataList = new List<object>();
                            foreach (JToken obj in dataJA)
                            {
                                JValue dataObj = ((JValue)obj);
                                dataList.Add(dataObj.Value);
                            }

                            data = dataList.ToArray();
                        }
                        catch (Exception)
                        {
                        }

                        // MessageText is treated as a composite format string whose {0}, {1}
                        // placeholders take the MessageData values in order; for example "Disk {0}
                        // failed" with ["D1"] becomes "Disk D1 failed".
                        string msgText = ((JValue)alertObj["MessageText"]).Value.ToString();

                        if (data != null)
                        {
                            // If the text has more placeholders than data values, string.Format
                            // throws a FormatException, which is not caught locally and ends the
                            // whole alert check.
                            msgText = string.Format(msgText, data);
                        }


                        oldMessage.AppendLine("---Alert for machine " + machineName);
                        oldMessage.AppendLine("-----Time: " + timeStamp.ToString());
                        oldMessage.AppendLine("-----Level: " + logLevel.ToString());
                        oldMessage.AppendLine("-----MSG: " + msgText);
                        oldMessage.AppendLine();

                        alertVal.addValue("level", logLevel.ToString());
                        alertVal.addValue("machineName", machineName);
                        alertVal.addValue("date", timeStamp.ToString());
                        alertVal.addValue("msg", msgText);

                        alertList.Add(alertVal);

                    }
                }

                // alertCnt counts only alerts that were actually reported, so alerts removed by
                // level or acknowledgement still lead to noAlerts.
                if (alertCnt == 0)
                {
                    result.addValue("noAlerts", new ResultValue(ResultState.OK));
                    oldMessage.AppendLine("--No alerts found!");
                } else
                {
                    var alertOVVal = new ResultValue(ResultState.Critical);
                    alertList.ForEach(item =>
                    {
                        alertOVVal.addValue("items", item);
                    });

                    result.addValue("alerts", alertOVVal);
                }


            }
            catch (Exception ex)
            {
                log4.Debug("Alerts failed", ex);
                log4.Debug("RAW Response: " + resultStr);
                result.addValue("unknownAlertErr", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("--ERROR: Alert information not available!");
                result.State = ResultState.Critical;
            }

            return result;
        }

        /// <summary>
        /// Sorts each monitor into ignored or bad, reports every bad one as Critical, and adds a
        /// capped list of ignored ones with the total ignored count. A monitor is ignored when it
        /// is a capacity-optimization probe, when its state is below the report level, or when its
        /// ID is in the ignore list.
        /// </summary>
        private Result getMonitors(string host, string username, string password, bool useHTTPs, string restHost, List<string> ignoredProbes, string reportLevel, bool ignoreOptimizations, Result result)
        {
            string resultStr = string.Empty;
            try
            {
                oldMessage.AppendLine("Monitoring Probes");
                oldMessage.AppendLine("----------------------------");


                resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "monitors");
                if (string.IsNullOrEmpty(resultStr))
                {
                    log4.Debug("No data received in getMonitors. Retry.");
                    Thread.Sleep(RETRYSLEEP);
                    resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "monitors");
                }

                JArray ja = JArray.Parse(resultStr);

                int monBadCnt = 0;
                List<ResultValue> monBadList = new List<ResultValue>();

                List<ResultValue> monStateIgnoredList = new List<ResultValue>();
                List<ResultValue> monIgnoredList = new List<ResultValue>();
                int monIgnoredCnt = 0;

                foreach (JObject monObj in ja)
                {
                    // State is an integer code cast to MonitorState; Id, ExtendedCaption and
                    // MessageText must all be present or the casts below throw and stop the check.
                    MonitorState monState = (MonitorState)(int.Parse(((JValue)monObj["State"]).Value.ToString()));

                    string monID = ((JValue)monObj["Id"]).Value.ToString();
                    string monCaption = ((JValue)monObj["ExtendedCaption"]).Value.ToString();
                    string monMsgText = ((JValue)monObj["MessageText"]).Value.ToString();

                    // The three ignore rules are tried in this order and the first match wins, so
                    // a capacity-optimization probe is kept in the optimization list even if its
                    // ID is also in ignoredProbes.
                    if (ignoreOptimizations && monCaption.Contains("Available Capacity Optimization space"))
                    {
                        // Only displau the first 10 ignored probes
                        if (monIgnoredCnt < 10)
                        {
                            // monIgnoredCnt is shared by all three ignore branches, so the cap of
                            // 10 stored entries applies to them together; for example 4
                            // optimization probes followed by 8 low-level probes store 4 plus 6
                            // entries and count 12.
                            ResultValue ignMonResVal = new ResultValue(ResultState.Info);
                            ignMonResVal.addValue("level", monState.ToString());
                            ignMonResVal.addValue("id", monID);
                            ignMonResVal.addValue("capt", monCaption);
                            ignMonResVal.addValue("msg", monMsgText);
                            monStateIgnoredList.Add(ignMonResVal);
                        }
                        monIgnoredCnt++;
                        
                    } else if (skipDueToStateLevel(monState, reportLevel))
                    {
                        // Only displau the first 10 ignored probes
                        if (monIgnoredCnt < 10)
                        {
                            ResultValue ignMonResVal = new ResultValue(ResultState.Info);
                            ignMonResVal.addValue("level", monState.ToString());
                            ignMonResVal.addValue("id", monID);
                            ignMonResVal.addValue("capt", monCaption);
                            ignMonResVal.addValue("msg", monMsgText);
                            monIgnoredList.Add(ignMonResVal);
                        }
                        monIgnoredCnt++;
                    }
                    else if (ignoredProbes.Count > 0 && ignoredProbes.Contains(monID))
                    {
                        // Only displau the first 10 ignored probes
                        if (monIgnoredCnt < 10)
                        {
                            ResultValue ignMonResVal = new ResultValue(ResultState.Info);
                            ignMonResVal.addValue("level", monState.ToString());
                            ignMonResVal.addValue("id", monID);
                            ignMonResVal.addValue("capt", monCaption);
                            ignMonResVal.addValue("msg", monMsgText);
                            monIgnoredList.Add(ignMonResVal);
                        }
                        monIgnoredCnt++;
                    } else
                    {

                        // Reaching this branch means the state is Critical, ALL, any value not
                        // named in skipDueToStateLevel's switch being excluded, or Warning with
                        // reportLevel "warning", and each such probe makes the result Critical.
                        monBadCnt++;

                        result.State = ResultState.Critical;
                        ResultValue monBadResVal = new ResultValue(ResultState.Critical);

                        // As with alerts, this relies on Json.NET having parsed TimeStamp into a
                        // DateTime; otherwise the cast throws and the catch block reports
                        // unknownMonErr.
                        DateTime timeStamp = ((DateTime)((JValue)monObj["TimeStamp"]).Value);

                        oldMessage.AppendLine("---Monitor error for probe: " + monCaption);
                        oldMessage.AppendLine("-----Id: " + monID);
                        oldMessage.AppendLine("-----Time: " + timeStamp.ToString());
                        oldMessage.AppendLine("-----Level: " + monState.ToString());
                        oldMessage.AppendLine("-----MSG: " + monMsgText);
                        oldMessage.AppendLine();

                        monBadResVal.addValue("level", monState.ToString());
                        monBadResVal.addValue("id", monID);
                        monBadResVal.addValue("capt", monCaption);
                        monBadResVal.addValue("date", timeStamp.ToString());
                        monBadResVal.addValue("msg", monMsgText);

                        monBadList.Add(monBadResVal);

                    }
                }

                // monBadCnt counts every bad probe; unlike the ignored list, bad probes are not
                // capped.
                if (monBadCnt == 0)
                {
                    result.addValue("noMonitors", new ResultValue(ResultState.OK));
                    oldMessage.AppendLine("--No bad monitors found!");
                } else
                {
                    var monOVVal = new ResultValue(ResultState.Critical);
                    monBadList.ForEach(item =>
                    {
                        monOVVal.addValue("items", item);
                    });

                    result.addValue("monitors", monOVVal);
                }

                // Optimization-ignored entries are placed before the other ignored entries in the
                // combined list.
                monStateIgnoredList.AddRange(monIgnoredList);

                if (monStateIgnoredList.Count > 0)
                {
                    ResultValue ignMonVal = new ResultValue(ResultState.Info);
                    // ignoreCnt is the full count, and "more" tells how many were not stored; with
                    // 12 ignored probes the value holds 10 items and more is 2.
                    ignMonVal.addValue("ignoreCnt", monIgnoredCnt);
                    if (monIgnoredCnt > 10)
                    {
                        ignMonVal.addValue("more", monIgnoredCnt - 10);
                    }
                    monStateIgnoredList.ForEach(item =>
                    {
                        ignMonVal.addValue("items", item);
                    });

                    result.addValue("ignMon", ignMonVal);
                }


            }
            catch (Exception ex)
            {
                log4.Debug("Monitors failed", ex);
                log4.Debug("RAW Response: " + resultStr);
                result.addValue("unknownMonErr", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("--ERROR: Monitor information not available!");
                result.State = ResultState.Critical;
            }

            return result;

        }

        /// <summary>
        /// Reads the "virtualdisks" resource and classifies each disk not skipped as OK or Critical
        /// by its DiskStatus, honoring ignoreRedundancy. It keeps at most 20 entries for the
        /// result, putting broken disks first, and counts all of them.
        /// </summary>
        private Result getVirtualDisksInfo(bool ignoreRedundancy, string host, string username, string password, bool useHTTPs, string restHost, List<string> ignoredVDisks, Result result)
        {
            string resultStr = string.Empty;
            try
            {
                oldMessage.AppendLine("Monitoring Virtual Disks");
                oldMessage.AppendLine("----------------------------");

                resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "virtualdisks");

                // Unlike the other checks, a whitespace-only reply is treated as empty, and a
                // second empty reply raises an exception that the catch block turns into
                // unknownVDiskErr.
                if (string.IsNullOrWhiteSpace(resultStr))
                {
                    log4.Debug("No data received in getVirtualDisks. Retry.");
                    Thread.Sleep(RETRYSLEEP);
                    resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "virtualdisks");
                    
                    if (string.IsNullOrWhiteSpace(resultStr))
                    {
                        log4.Debug("No data received in getVirtualDisks. Fail.");
                        throw new Exception("No RestAPI response");
                    }
                }

                JArray ja = JArray.Parse(resultStr);

                List<ResultValue> brokenDiskResValues = new List<ResultValue>();

                int okDiskCnt = 0;
                List<ResultValue> okDiskResValues = new List<ResultValue>();
                int badDiskCnt = 0;               

                foreach (JObject diskObj in ja)
                {
                    // Value<string> yields null for a missing property; a disk is skipped when its
                    // alias or ID is blank or when its alias is in ignoredVDisks, and skipped
                    // disks are not counted in any total.
                    string alias = diskObj.Value<string>("Alias");
                    string id = diskObj.Value<string>("Id");

                    if (ignoredVDisks.Contains(alias) || string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(id))
                    {
                        oldMessage.AppendLine("---Virtual Disk " + alias + ", " + id + " skipped");
                        continue;
                    }

                    string caption = diskObj.Value<string>("Caption");

                    string size;
                    try
                    {
                        // Size is a nested object whose Value field is in bytes, divided by 2^30
                        // to get GB; for example 5368709120 bytes gives 5.0 with one decimal under
                        // 10, while 107374182400 gives 100 with none. ToString uses the current
                        // culture, so the decimal mark may be a comma.
                        double sizeBytes = diskObj["Size"]["Value"].Value<double>();
                        double gb = sizeBytes / 1073741824.0;
                        size = gb.ToString(gb < 10 ? "F1" : "F0");
                        size += "GB";
                    }
                    catch
                    {
                        size = "NaN";
                    }

                    // DiskStatus is read as an integer and cast to VDiskState; a value outside the
                    // listed cases falls to the Critical default below.
                    VDiskState state = (VDiskState)diskObj.Value<int>("DiskStatus");



                    oldMessage.AppendLine("---Virtual Disk:");
                    oldMessage.AppendLine("-----Alias: " + alias);                    
                    oldMessage.AppendLine("-----Caption: " + caption);
                    oldMessage.AppendLine("-----Size: " + size);
                    oldMessage.AppendLine($"-----DiskStatus: {state}");
                    oldMessage.AppendLine();

                    // Any state not handled by the switch stays Critical. FailedRedundancy becomes
                    // OK only when ignoreRedundancy is set.
                    ResultState chkState = ResultState.Critical;
                    switch (state)
                    {
                        case VDiskState.Online:
                            chkState = ResultState.OK;
                            break;
                        case VDiskState.FailedRedundancy:
                            chkState = ignoreRedundancy ? ResultState.OK : ResultState.Critical;
                            break;
                        case VDiskState.Offline:
                        case VDiskState.Failed:
                        case VDiskState.Unknown:
                            chkState = ResultState.Critical;
                            break;
                    }

                    
                    // The counters always include every disk, but stored entries are capped. OK
                    // disks are kept only while fewer than 20 entries are stored in total, while
                    // broken disks are kept until 20 broken ones are stored, so broken disks found
                    // later are still kept.
                    if (chkState == ResultState.OK)
                    {
                        okDiskCnt++;
                        
                        if (okDiskResValues.Count + brokenDiskResValues.Count >= 20)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        badDiskCnt++;
                        
                        // This cap keeps the broken list at 20 at most; together with the OK list,
                        // more than 20 entries can be stored, and they are trimmed when the
                        // summary is built.
                        if (brokenDiskResValues.Count >= 20)
                        {
                            continue;
                        }
                    }
                    
                    var resD = new ResultValue(chkState);
                    resD.addValue("name", alias);
                    resD.addValue("id", id);
                    resD.addValue("caption", caption);
                    resD.addValue("size", size);
                    resD.addValue("diskStateString", state.ToString());
                    resD.addValue("diskState", chkState);

                    switch (chkState)
                    {
                        case ResultState.OK:
                            okDiskResValues.Add(resD);
                            break;
                        case ResultState.Critical:
                            brokenDiskResValues.Add(resD);
                            break;
                    }
                }

                ResultValue vdOv = null;
                // A single disk judged Critical makes the whole result Critical; disks stored or
                // not, badDiskCnt includes them all.
                if (badDiskCnt > 0)
                {
                    result.State = ResultState.Critical;
                    vdOv = new ResultValue(ResultState.Critical);
                }
                else
                {
                    vdOv = new ResultValue(ResultState.OK);
                }

                // Broken disks go first so the Take(20) below drops OK entries before broken ones;
                // for example 15 OK disks followed by 10 broken ones give 10 broken plus the first
                // 10 OK.
                List<ResultValue> vdVals = new List<ResultValue>();
                vdVals.AddRange(brokenDiskResValues);
                vdVals.AddRange(okDiskResValues);

                // When no disk was stored, because the array was empty or every disk was skipped,
                // an OK noVDisks value is added; an empty list is not an error here as it is for
                // pools and ports.
                if (vdVals.Count > 0)
                {
                    foreach (var item in vdVals.Take<ResultValue>(20))
                    {
                        vdOv.addValue("items", item);
                    }

                    
                    vdOv.addValue("succCnt", okDiskCnt);
                    // totalCnt counts judged disks only, so skipped disks do not appear in either
                    // number.
                    vdOv.addValue("totalCnt", okDiskCnt + badDiskCnt);

                    result.addValue("vDisks", vdOv);
                }
                else
                {
                    result.addValue("noVDisks", new ResultValue(ResultState.OK));
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Virtual Disks failed", ex);
                log4.Debug("RAW Response: " + resultStr);
                result.addValue("unknownVDiskErr", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("--ERROR: Virtual Disk not available!");
                result.State = ResultState.Critical;
            }

            return result;
        }



        #region helper

        //workaround, as the mem allocated info is not retrieved in the first command...
        private string retrievePerformance(string host, string username, string password, bool useHTTPs, string restHost, string id)
        {
            // Two requests to the same performance resource six seconds apart; the first reply is
            // overwritten and never checked, and the second is returned as is, whether empty,
            // "timeout" or JSON.
            string perfStr = string.Empty;
            perfStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "performance/" + id);
            Thread.Sleep(6000);
            perfStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "performance/" + id);

            return perfStr;
        }

        /// <summary>
        /// Builds a map from port caption to the raw Connected text for all iSCSI and FC ports,
        /// with no ignore list applied. Timeout and credential replies are turned into exceptions,
        /// which are logged, and the map collected so far is returned, possibly empty.
        /// </summary>
        public Dictionary<string, string> getPorts(string host, string username, string password, bool useHTTPs, string restHost)
        {
            Dictionary<string,string> portDictionary = new Dictionary<string, string>();

            try
            {
                string resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "ports/iscsi");
                if (string.IsNullOrEmpty(resultStr))
                {
                    Thread.Sleep(RETRYSLEEP);
                    resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "ports/iscsi");
                }

                // Only the iSCSI reply is tested for timeout and credential text; an error reply
                // from the FC request reaches JArray.Parse and fails there instead.
                if (resultStr.Contains("timeout"))
                {
                    throw new Exception("Timeout occured at Rest request!");
                }

                if (resultStr.Contains("Invalid credentials"))
                {
                    throw new Exception("Invalid credentials provided");
                }

                JArray ja = JArray.Parse(resultStr);

                string resultFCStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "ports/fc");
                if (string.IsNullOrEmpty(resultFCStr))
                {
                    Thread.Sleep(RETRYSLEEP);
                    resultFCStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "ports/fc");
                }
                JArray jaFC = JArray.Parse(resultFCStr);

                JArray both = new JArray(ja.Union(jaFC));

                // When iSCSI and FC ports share a caption, the first one seen, which is the iSCSI
                // entry, keeps its value.
                foreach (JObject obj in both)
                {
                    string extCaption = ((JValue)obj["ExtendedCaption"]).Value.ToString();
                    string isCon = ((JValue)obj["Connected"]).Value.ToString();

                    if (!portDictionary.ContainsKey(extCaption))
                    {
                        portDictionary.Add(extCaption, isCon);
                    }
                }

            } catch (Exception ex)
            {
                log4.Debug("getPorts failed", ex);
            }

            return portDictionary;

        }

        /// <summary>
        /// Builds a map from monitor ID to the name of its MonitorState, keeping the first entry
        /// for a repeated ID, with no report-level or ignore filtering. Errors are logged and the
        /// map built so far is returned.
        /// </summary>
        public Dictionary<string, string> getMonitors(string host, string username, string password, bool useHTTPs, string restHost)
        {
            Dictionary<string, string> monitorDictionary = new Dictionary<string, string>();

            try
            {
                string resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "monitors");
                if (string.IsNullOrEmpty(resultStr))
                {
                    Thread.Sleep(RETRYSLEEP);
                    resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "monitors");
                }

                if (resultStr.Contains("timeout"))
                {
                    throw new Exception("Timeout occured at Rest request!");
                }

                if (resultStr.Contains("Invalid credentials"))
                {
                    throw new Exception("Invalid credentials provided");
                }

                JArray ja = JArray.Parse(resultStr);

                foreach (JObject monObj in ja)
                {

                    // A missing Id or State, or a non-numeric State, throws and stops the loop;
                    // the entries added before that point are still returned.
                    string id = ((JValue)monObj["Id"]).Value.ToString();
                    MonitorState state = (MonitorState)(int.Parse(((JValue)monObj["State"]).Value.ToString()));

                    if (!monitorDictionary.ContainsKey(id))
                    {
                        monitorDictionary.Add(id, state.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Debug("getPorts failed", ex);
            }

            return monitorDictionary;

        }

        /// <summary>
        /// Builds a map from virtual disk alias to the name of its state, keeping the first entry
        /// for a repeated alias. Errors are logged and the map built so far is returned.
        /// </summary>
        public Dictionary<string, string> getVDisks(string host, string username, string password, bool useHTTPs, string restHost)
        {
            Dictionary<string, string> vdiskDictionary = new Dictionary<string, string>();

            try
            {
                string resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "virtualdisks");
                if (string.IsNullOrEmpty(resultStr))
                {
                    Thread.Sleep(RETRYSLEEP);
                    resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "virtualdisks");
                }

                if (resultStr.Contains("timeout"))
                {
                    throw new Exception("Timeout occured at Rest request!");
                }

                if (resultStr.Contains("Invalid credentials"))
                {
                    throw new Exception("Invalid credentials provided");
                }

                JArray ja = JArray.Parse(resultStr);

                foreach (JObject vdObj in ja)
                {
                    // This map reads the disk state from the State property, while
                    // getVirtualDisksInfo reads DiskStatus; a missing Alias makes ToString throw
                    // and ends the loop.
                    string alias = vdObj["Alias"].ToString();
                    VDiskState state = (VDiskState)vdObj.Value<int>("State");

                    if (!vdiskDictionary.ContainsKey(alias))
                    {
                        vdiskDictionary.Add(alias, state.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Debug("getVDisks failed", ex);
            }

            return vdiskDictionary;

        }

        /// <summary>
        /// Sends one GET to rest.svc/1.0/ plus getArguments on restHost and returns the body text.
        /// It returns "timeout" when the request timed out, and on HTTPS it returns an empty string
        /// for any other web error. Both transports use a 30-second timeout, the system proxy and a
        /// ServerHost header naming the Datacore server to query.
        /// </summary>
        private string getDatacoreRestAPIResult(string host, string username, string password, bool useHTTPs, string restHost, string getArguments)
        {
            string retVal = string.Empty;            

            // HTTPS goes through HttpWebRequest and plain HTTP through RestSharp, so error
            // handling differs: HTTPS hides error bodies, while the RestSharp path returns
            // whatever Content it received.
            if (useHTTPs)
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(string.Format(REST_API_URL_SSL, restHost) + "rest.svc/1.0/" + getArguments);
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = 30000;
                // The header value is "Basic " followed by the username, a space and the password
                // as plain text, not a Base64 token; the same format is used on both transports.
                httpWebRequest.Headers.Add("Authorization", "Basic " + username + " " + password);
                httpWebRequest.Headers.Add("ServerHost", host);
                httpWebRequest.Proxy = WebRequest.GetSystemWebProxy();
                try
                {
                    using (WebResponse response = httpWebRequest.GetResponse())
                    {
                        using (var sr = new StreamReader(response.GetResponseStream()))
                        {
                            retVal = sr.ReadToEnd();
                        }
                    }
                }
                catch (WebException wexc)
                {
                    // Only a timeout is mapped to text; other WebException statuses, such as an
                    // HTTP error code, leave retVal empty, so callers see an empty reply and
                    // retry. Exceptions that are not WebException propagate to the caller's catch
                    // block.
                    if (wexc.Status == WebExceptionStatus.Timeout)
                    {
                        retVal = "timeout";
                    }
                }

            }
            else
            {
                // The client is built per call with the HTTP URL template; RestSharp does not
                // throw on network errors, so they surface through ResponseStatus and Content.
                var client = new RestClient(string.Format(REST_API_URL, restHost));
                client.Timeout = 30000;
                client.AddDefaultHeader("Authorization", "Basic " + username + " " + password);
                client.Proxy = WebRequest.GetSystemWebProxy();
                RestRequest request = new RestRequest("rest.svc/1.0/" + getArguments, Method.GET);

                request.AddHeader("ServerHost", host);

                // The request is already created with Method.GET, and ExecuteAsGet sends it with
                // the "GET" verb as well.
                IRestResponse response = client.ExecuteAsGet(request, "GET");

                retVal = response.Content;

                // A timeout overrides any partial content with the "timeout" marker that callers
                // search for.
                if (response.ResponseStatus == ResponseStatus.TimedOut)
                {
                    retVal = "timeout";
                }
            }


            return retVal;
        }

        /// <summary>
        /// Lists the logical disks of one pool that are in error. It fetches them by pool ID with
        /// one retry and logs and swallows any failure, returning the disks collected before it
        /// happened.
        /// </summary>
        private List<LogicalPoolDisk> getLogicalPoolDisksInErrorState(string host, string username, string password, bool useHTTPs, string restHost, string poolId)
        {
            List<LogicalPoolDisk> retVal = new List<LogicalPoolDisk>();
            try
            {



                // The pool ID is appended to the query string without encoding, so it must already
                // be URL-safe.
                string resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "poollogicaldisks?poolid=" + poolId);
                if (string.IsNullOrEmpty(resultStr))
                {
                    Thread.Sleep(RETRYSLEEP);
                    resultStr = getDatacoreRestAPIResult(host, username, password, useHTTPs, restHost, "poollogicaldisks?poolid=" + poolId);
                }
                
                // An empty reply after the retry makes Parse throw, and the catch returns an empty
                // list, which the pool check reads as no bad disks.
                JArray ja = JArray.Parse(resultStr);

                foreach (JObject obj in ja)
                {
                    LogicalPoolDisk lPD = new LogicalPoolDisk();

                    // A disk is kept when its status is not OK or its failure code is neither
                    // Healthy nor zero, so a failure code of 0 counts as healthy too.
                    lPD.ExtendedCaption = ((JValue)obj["ExtendedCaption"]).Value.ToString();
                    lPD.DiskStatus = (LogicalDiskStatus)(int.Parse(((JValue)obj["DiskStatus"]).Value.ToString()));
                    lPD.DiskFailure = (LogicalDiskFailure)(int.Parse(((JValue)obj["Failure"]).Value.ToString()));

                    //Healthy is okay.
                    if (lPD.DiskStatus != LogicalDiskStatus.OK || (lPD.DiskFailure != LogicalDiskFailure.Healthy && lPD.DiskFailure != 0))
                    {
                        retVal.Add(lPD);
                    }

                }
            }
            catch (Exception ex)
            {
                log4.Debug("Pool Logical Disks, failed", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Returns true when an alert of this level should be hidden. Trace, Info and Diagnostic
        /// are always hidden, Error is never hidden, and any level not listed is hidden.
        /// </summary>
        private bool skipDueToReportLevel(LogLevel level, string reportLevel)
        {
            bool retVal = false;


            switch (level)
            {
                case LogLevel.Trace:
                case LogLevel.Info:
                case LogLevel.Diagnostic:
                    retVal = true;
                    break;
                case LogLevel.Error:
                    retVal = false;
                    break;
                case LogLevel.Warning:
                    // The match is exact and case-sensitive, so a reportLevel of "Warning" or
                    // "warnings" hides warning alerts.
                    if (reportLevel == "warning")
                    {
                        retVal = false;
                    }
                    else
                    {
                        retVal = true;
                    }
                    break;
                default:
                    retVal = true;
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Returns true when a monitor in this state should be ignored. Undefined, Healthy,
        /// RestartRequired and Attention are always ignored, Critical and ALL never are, and any
        /// state not listed is ignored.
        /// </summary>
        private bool skipDueToStateLevel(MonitorState level, string reportLevel)
        {
            bool retVal = false;


            switch (level)
            {
                case MonitorState.Undefined:
                case MonitorState.Healthy:
                case MonitorState.RestartRequired:
                case MonitorState.Attention:
                    retVal = true;
                    break;
                case MonitorState.Warning:
                    // As for alerts, only the exact lowercase "warning" makes Warning monitors
                    // count as bad; any other reportLevel, including empty, ignores them.
                    if (reportLevel == "warning")
                    {
                        retVal = false;
                    }
                    else
                    {
                        retVal = true;
                    }
                    break;
                case MonitorState.Critical:
                case MonitorState.ALL:
                    retVal = false;
                    break;
                default:
                    retVal = true;
                    break;
            }

            return retVal;
        }
        #endregion
    }
}
