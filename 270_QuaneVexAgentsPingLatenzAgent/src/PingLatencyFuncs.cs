/*
 * Measures ping latency to one host across a check interval and turns the findings into a Result
 * with states, values and a text report. The first call to getPingLatencyHealth sends one
 * immediate ping, reports it and starts a 5-second timer. Each timer tick runs sendPing, which
 * appends a round-trip time to measurements and records failures by timestamp in errors. Later
 * calls stop the timer, then average and judge what was collected and list recent failures. They
 * also run pathping through deeperAnalytics and parse its output with getHopList into PathHop
 * entries, then clear the collected data and restart the timer. The timer thread and the calling
 * thread share measurements, errors and performedPings, guarded by sumLock and pingErrorLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Timers;
using QuaneVex.DataTypes.Agents;


namespace QuaneVex.Agents.PingLatenzAgent
{
    /// <summary>
    /// Holds the monitoring state for one host between calls: the timer, the per-interval
    /// measurements and failure log, and flags set while parsing pathping output.
    /// getPingLatencyHealth must be called repeatedly on the same instance, since the first call
    /// only starts collection and later calls report on it.
    /// </summary>
    class PingLatencyFuncs
    {
        /// <summary>
        /// Host pinged by sendPing and passed to pathping; it is replaced on each
        /// getPingLatencyHealth call before the timer is started.
        /// </summary>
        private string host = string.Empty;
        /// <summary>
        /// Host of the previous call; when the new host differs, collected failures are dropped.
        /// </summary>
        public string lastHostIP = string.Empty;
        /// <summary>
        /// pathping options: at most 30 hops, 10 queries per hop, 250 ms between pings, and -n to
        /// skip name resolution so the output holds numeric addresses.
        /// </summary>
        private const string CMD_PARAM = "-h 30 -q 10 -p 250 -n"; //increase this values if you use high latency network connections for better accuracy
        private const string CMD_EXE = "pathping";
        /// <summary>
        /// Routes longer than this are shortened in the report to their first and last hops.
        /// </summary>
        private const int MAX_HOPS_TO_DISPLAY = 20;

        /// <summary>
        /// Round-trip times in ms, one per reply whether successful or not, capped at 5000; cleared
        /// after each report.
        /// </summary>
        private readonly List<long> measurements = new List<long>(); //Latency results of the current interval
        /// <summary>
        /// Values are the IPStatus name of the failure; entries older than the check interval are
        /// removed before the report reads them.
        /// </summary>
        private Dictionary<DateTime, string> errors = new Dictionary<DateTime, string>(); //Saves a time dependent list with the failed pings (easy to delete per date and performance)
        private System.Timers.Timer pingTimer;
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(PingLatenzAgent));
        /// <summary>
        /// Incremented in sendPing's finally block, so every tick adds one whether or not the ping
        /// succeeded; reset to 0 after each report.
        /// </summary>
        private long performedPings = 0; //All performed pings to an host (checks after execution if the host has 100% lost in pings)
        /// <summary>
        /// Guards errors against an Add from a timer tick running while this class reads, cleans or
        /// clears it.
        /// </summary>
        private object pingErrorLock = new object();
        private object sumLock = new object(); //Avoids pingTimer and avgMeasure to interfere with eachother
        private object cleanupLock = new object();
        private object overallLock = new object();
        /// <summary>
        /// Set by getHopList when the configured host text does not contain the last hop's address.
        /// </summary>
        private bool targetDiffersVal = false;
        /// <summary>
        /// Set by getHopList when any hop after hop 0 reports 100% or more loss.
        /// </summary>
        private bool highRateLoss = false;
        /// <summary>
        /// Timer period in ms; the pause before a report is three of these, 15000 ms.
        /// </summary>
        private static int PING_INTERVAL = 5000; //wait 5 seconds before sending new ping

        public PingLatencyFuncs()
        {
        }

        /// <summary>
        /// Runs one check. maxErrorsRAW is either a plain count or text with a bar, where the
        /// number before the bar is read as a count or, if the text also contains a percent sign,
        /// as a percentage of performed pings. interval is in minutes and sets how old a failure
        /// may be before it is dropped. With reverseCheck, states are inverted so that high latency
        /// and failures count as Ok. result is filled in and returned.
        /// </summary>
        public Result getPingLatencyHealth(string host, string maxErrorsRAW, int maxLatency, int interval, bool reverseCheck, Result result)
        {
            DateTime current = DateTime.Now;
            TimeSpan checkInterval = new TimeSpan(0, interval, 0);

            StringBuilder health = new StringBuilder();

            int maxErrors = 0;
            // Used only when percentage is set; maxErrors is then recomputed from it once the
            // pings have been counted.
            int maxErrorsPercentage = 10; //Prohibits ping failures in percent: default = 10%.

            bool percentage = false;
            // Example: "5" gives maxErrors 5, "5|x" also gives 5, and "10|%" sets percentage mode
            // with 10. The text before the bar must be a plain integer, otherwise int.Parse throws
            // to the caller.
            if (maxErrorsRAW.Contains("|"))
            {
                if (maxErrorsRAW.Contains("%"))
                {
                    percentage = true;
                    maxErrorsPercentage = int.Parse(maxErrorsRAW.Substring(0, maxErrorsRAW.IndexOf("|")));
                }
                else
                {
                    maxErrors = int.Parse(maxErrorsRAW.Substring(0, maxErrorsRAW.IndexOf("|")));
                }
            }
            else
            {
                maxErrors = int.Parse(maxErrorsRAW);
            }

            try
            {

                this.host = host;
                // MeasurementValues gets a fresh set on every call, with maxLatency and ms as
                // unit; the later setValue calls write into it.
                result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(maxLatency, DataTypes.Enums.MeasurementUnit.ms);

            }
            catch (Exception e)
            {
            }

            log4.Debug("Ping latency starts");
            health.AppendLine("Ping latency Overview");
            health.AppendLine("-----------------------------");

            // A different host invalidates any failures already collected. lastHostIP is set here
            // and again at the end of getHopList.
            if (!lastHostIP.Equals(host))
            {
                lock (pingErrorLock)
                {
                    errors.Clear();
                }
                lastHostIP = host;
            }


            long latBefore;

            try
            {

                // A null timer marks the first call on this instance: this branch starts
                // monitoring, while the else branch reports on what the timer collected since the
                // previous call.
                if (pingTimer == null)
                {
                    this.pingTimer = new System.Timers.Timer(PING_INTERVAL);
                    this.pingTimer.Elapsed += new ElapsedEventHandler(pingTimer_Elapsed);

                    try
                    {
                        this.pingTimer.Start();
                        // Failures are dropped just as the timer starts, so the first report
                        // covers only pings from this point on.
                        lock (pingErrorLock) errors.Clear();

                        latBefore = -1;

                        try
                        {
                            // One synchronous ping gives an immediate value for the first report;
                            // a non-success status or an exception counts as 5000 ms.
                            Ping pingLatency = new Ping();
                            PingReply pingReply = pingLatency.Send(host);
                            if (pingReply.Status == IPStatus.Success)
                            {
                                latBefore = pingReply.RoundtripTime;
                            }
                            else
                            {
                                latBefore = 5000;
                            }

                        }
                        catch (Exception e)
                        {
                            latBefore = 5000;
                        }

                        ResultValue avgMeasureVal = null;

                        // With reverseCheck, a latency above the threshold is the wanted outcome.
                        // Example: maxLatency 100 and latBefore 5000 after a timeout gives Ok with
                        // reverseCheck and Error without it.
                        if (reverseCheck)
                        {
                            if (latBefore > maxLatency)
                            {
                                health.AppendLine("--OK: Average latency exceeds threshold (" + maxLatency + " ms): " + latBefore.ToString("F") + " ms");
                                avgMeasureVal = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                health.AppendLine("-Error: Average latency: " + latBefore.ToString("F") + " ms");
                                avgMeasureVal = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                            }
                        }
                        else
                        {
                            if (latBefore > maxLatency)
                            {
                                result.State = ResultState.Error;
                                health.AppendLine("--Error: Average latency exceeds threshold (" + maxLatency + " ms): " + latBefore.ToString("F") + " ms");
                                avgMeasureVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                health.AppendLine("-OK: Average latency: " + latBefore.ToString("F") + " ms");
                                avgMeasureVal = new ResultValue(ResultState.Ok);
                            }
                        }
                        // totalMeasures is 1 here because only the single ping above was made.
                        avgMeasureVal.addValue("totalMeasures", 1);
                        avgMeasureVal.addValue("maxLatency", maxLatency);
                        avgMeasureVal.addValue("avgMeasure", latBefore.ToString());
                        avgMeasureVal.addValue("host", host);
                        result.addValue("pingAvg", avgMeasureVal);
                        health.AppendLine("Monitoring  started");
                        health.AppendLine("");
                        result.addValue("monstarted", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok));
                    }
                    catch (Exception e)
                    {
                        // A failure while starting the timer or building these values lands here
                        // and marks the result as Error.
                        log4.Error("PingLatency init timer", e);
                        health.AppendLine("Could not initialize ping check");
                        result.State = ResultState.Error;
                        result.addValue("unknownInitErr", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                    }
                }
                else
                {
                    log4.Debug("Ping Sensor " + host + " stopped timer");
                    this.pingTimer.Stop(); //This is because the timer also waits n miliseconds between sending the ping. 
                    Thread.Sleep(PING_INTERVAL * 3); //As we dont want that the first ping is skipped.

                    // Averaging takes sumLock, so it waits for a tick that is still inside
                    // sendPing.
                    double avgMeasurement = getAvgMeasurement();
                    // No collected values, or an average above 5000, is reported as 5000 ms, the
                    // same value a failed ping contributes.
                    if (avgMeasurement > 5000 || measurements.Count == 0)
                    {
                        avgMeasurement = 5000;
                    }


                    lock (pingErrorLock)
                    {
                        // Removes failures older than the interval, so errors can hold fewer
                        // entries than performedPings counts.
                        this.cleanUpPingMeasurements(checkInterval); //removes failed pings that are older than the check interval
                    }

                    ResultValue avgMeasureVal = null;
                    ResultValue errorifonlyfails = null;
                    lock (pingErrorLock)
                    {
                        // A high average or every counted ping having failed takes the problem
                        // branch. Example: 12 pings with 12 errors gives the all-failed message
                        // whatever the average; 12 pings with 3 errors, an average of 180 ms and
                        // maxLatency 100 gives the threshold message. With zero pings and zero
                        // errors the counts are equal, so this branch is taken too.
                        if (avgMeasurement > maxLatency || this.errors.Count == performedPings)
                        {
                            log4.Debug("Logging Measurement > maxLatency OR errors.count == performedPings!");
                            log4.Debug("avgMeasurement " + avgMeasurement + ", maxLatency set: " + maxLatency + ", errors.Count: " + this.errors.Count + ", performedPings: " + performedPings);

                            // reverseCheck only flips the state of avgMeasureVal here;
                            // result.State is left untouched in that case.
                            if (reverseCheck)
                            {
                                avgMeasureVal = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                avgMeasureVal = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                            }

                            // When all pings failed, the report carries pingFailed instead of
                            // pingAvg (see below).
                            if (this.errors.Count == performedPings)
                            {
                                if (reverseCheck)
                                {
                                    health.AppendLine("--OK: All pings to the given host have failed!");
                                    errorifonlyfails = new ResultValue(ResultState.Ok);
                                }
                                else
                                {
                                    health.AppendLine("--Error: All pings to the given host have failed!");
                                    errorifonlyfails = new ResultValue(ResultState.Error);
                                    errorifonlyfails.addValue("allFailed", 1);
                                }
                            }
                            else
                            {
                                health.AppendLine("--Error: Average latency exceeds threshold (" + maxLatency + " ms): " + avgMeasurement.ToString("F") + " ms");
                            }

                            health.AppendLine();
                        }
                        else
                        {
                            // Under reverseCheck, a latency within the threshold is the failing
                            // case.
                            if (reverseCheck)
                            {
                                health.AppendLine("-ERROR: Average latency: " + avgMeasurement.ToString("F") + " ms");
                                avgMeasureVal = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                            }
                            else
                            {
                                health.AppendLine("-OK: Average latency: " + avgMeasurement.ToString("F") + " ms");
                                avgMeasureVal = new ResultValue(ResultState.Ok);
                            }
                        }

                        avgMeasureVal.addValue("totalMeasures", performedPings.ToString());
                        avgMeasureVal.addValue("maxLatency", maxLatency);
                        avgMeasureVal.addValue("avgMeasure", avgMeasurement.ToString());
                        avgMeasureVal.addValue("host", host);

                        // Only one of pingAvg or pingFailed is added per report.
                        if (errorifonlyfails == null)
                            result.addValue("pingAvg", avgMeasureVal);
                        else
                            result.addValue("pingFailed", errorifonlyfails);

                        log4.Debug("Logging avgMeasurement: " + avgMeasurement);
                        // The average, capped at 5000, is stored as the Ping latency measurement.
                        result.MeasurementValues.setValue("Ping latency", avgMeasurement);
                    }

                    lock (pingErrorLock)
                    {
                        // Percentage mode turns the limit into a count now that performedPings is
                        // known. The product is divided as long integers before rounding: 10% of
                        // 36 pings is 360 / 100 = 3.
                        if (percentage)
                        {
                            maxErrors = (int)Math.Round((double)((maxErrorsPercentage * performedPings) / 100), 0);
                        }

                        // More failures than allowed sets Error only without reverseCheck, and
                        // only then is the listing header written.
                        if (this.errors.Count > maxErrors && !reverseCheck)
                        {
                            result.State = ResultState.Error;
                            health.AppendLine("Failed pings:");
                        }

                        // Counts every failure, including those past the ten that are listed, so
                        // it ends equal to errors.Count.
                        int shownErrors = 0;

                        // Example: 3 errors out of 36 pings gives 8.333…, rounded to 8.3.
                        double errInPerc = Math.Round((((double)this.errors.Count / (double)performedPings) * 100), 1);

                        ResultValue errorPingOVVal = null;

                        List<ResultValue> errLog = new List<ResultValue>();

                        // Newest failures come first; only the first ten become entries and report
                        // lines. Example: 14 failures list 10, while shownErrors ends at 14.
                        foreach (var item in errors.OrderByDescending(i => i.Key))
                        {
                            if (shownErrors < 10)
                            {
                                ResultValue errorPingVal = null;
                                if (!reverseCheck)
                                {
                                    errorPingVal = new ResultValue(ResultState.Error);
                                }
                                else
                                {
                                    errorPingVal = new ResultValue(ResultState.Ok);
                                }
                                errorPingVal.addValue("time", item.Key.ToLongTimeString());
                                errorPingVal.addValue("pingStatus", item.Value);
                                errLog.Add(errorPingVal);
                                health.AppendLine(item.Key.ToLongTimeString() + ":" + item.Value);
                            }

                            shownErrors++;
                        }

                        // errorInfo is added only when failures exist. Over the limit it is Error
                        // (Ok with reverseCheck); at or below the limit it is Warning.
                        if (this.errors.Count > 0)
                        {
                            if (this.errors.Count > maxErrors)
                            {
                                if (!reverseCheck)
                                {
                                    errorPingOVVal = new ResultValue(ResultState.Error);
                                }
                                else
                                {
                                    errorPingOVVal = new ResultValue(ResultState.Ok);
                                }
                            }
                            else
                            {
                                errorPingOVVal = new ResultValue(ResultState.Warning);
                            }

                            // count carries the total number of failures, not just the ten listed.
                            errorPingOVVal.addValue("count", shownErrors);
                            errorPingOVVal.addValue("maxErrors", maxErrors);
                            errorPingOVVal.addValue("pingCnt", performedPings.ToString());
                            errorPingOVVal.addValue("errsInPerc", errInPerc);

                            errLog.ForEach(item => errorPingOVVal.addValue("items", item));

                            result.addValue("errorInfo", errorPingOVVal);
                        }

                        // Timeouts is stored even when there are no failures, as 0.
                        result.MeasurementValues.setValue("Timeouts", shownErrors);
                    }
                    health.AppendLine();

                    health.AppendLine("Tracing route");
                    health.AppendLine("--------------------------------");

                    try
                    {
                        // pathping runs only on report calls and can take up to 90 s; an empty
                        // string from deeperAnalytics yields an empty hop list.
                        string data = deeperAnalytics(host); //additional analytics
                        List<PathHop> listHop = getHopList(data);

                        ResultValue hopOVVal = new ResultValue();


                        List<ResultValue> hopLog = new List<ResultValue>();

                        foreach (PathHop item in listHop)
                        {
                            // With more than 20 hops, only hops numbered up to 5 and those at or
                            // above the count minus 5 are listed, and one marker line stands in
                            // for the gap. Example: 25 hops numbered 0 to 24 list hops 0–5 and
                            // 20–24, with the marker written at hop 6.
                            if (listHop.Count <= MAX_HOPS_TO_DISPLAY ||
                                item.hopNr <= 5 ||
                                (listHop.Count - 5) <= item.hopNr)
                            {
                                ResultValue hopVal = null;
                                if (!reverseCheck)
                                {
                                    // A hop is a problem when getHopList flagged it or its RTT
                                    // exceeds maxLatency; latencyState and packLossState record
                                    // which of the two applies.
                                    if (item.errorHop || (item.ms > maxLatency))
                                    {
                                        health.AppendLine("-Error: Hop Nr " + item.hopNr + ": " + item.ip + " [" + item.host + "]: " + item.lossPerc + "%. Latency: " + item.ms + "ms (Threshold: " + maxLatency + "ms)");
                                        hopVal = new ResultValue(ResultState.Error);
                                        if (item.ms > maxLatency)
                                        {
                                            hopVal.addValue("latencyState", ResultState.Error);
                                        }
                                        else
                                        {
                                            hopVal.addValue("latencyState", ResultState.Ok);
                                        }
                                        if (item.errorHop)
                                        {
                                            hopVal.addValue("packLossState", ResultState.Error);
                                        }
                                        else
                                        {
                                            hopVal.addValue("packLossState", ResultState.Ok);
                                        }
                                    }
                                    else
                                    {
                                        hopVal = new ResultValue(ResultState.Ok);
                                        hopVal.addValue("latencyState", ResultState.Ok);
                                        hopVal.addValue("packLossState", ResultState.Ok);
                                        health.AppendLine("-Info: Hop Nr " + item.hopNr + ": " + item.ip + " [" + item.host + "]: " + item.lossPerc + "%. Latency: " + item.ms + "ms (Threshold: " + maxLatency + "ms)");
                                    }
                                }
                                else
                                {
                                    // Under reverseCheck the states are inverted: a problem hop is
                                    // Ok, its sub-states are Ok for the cause that applies and
                                    // Error for the one that does not, and a clean hop is Error.
                                    if (item.errorHop || (item.ms > maxLatency))
                                    {

                                        health.AppendLine("-Error: Hop Nr " + item.hopNr + ": " + item.ip + " [" + item.host + "]: " + item.lossPerc + "%. Latency: " + item.ms + "ms (Threshold: " + maxLatency + "ms)");
                                        hopVal = new ResultValue(ResultState.Ok);
                                        if (item.ms > maxLatency)
                                        {
                                            hopVal.addValue("latencyState", ResultState.Ok);
                                        }
                                        else
                                        {
                                            hopVal.addValue("latencyState", ResultState.Error);
                                        }
                                        if (item.errorHop)
                                        {
                                            hopVal.addValue("packLossState", ResultState.Ok);
                                        }
                                        else
                                        {
                                            hopVal.addValue("packLossState", ResultState.Error);
                                        }
                                    }
                                    else
                                    {
                                        hopVal = new ResultValue(ResultState.Error);
                                        hopVal.addValue("latencyState", ResultState.Error);
                                        hopVal.addValue("packLossState", ResultState.Error);
                                        health.AppendLine("-Info: Hop Nr " + item.hopNr + ": " + item.ip + " [" + item.host + "]: " + item.lossPerc + "%. Latency: " + item.ms + "ms (Threshold: " + maxLatency + "ms)");
                                    }
                                }

                                hopVal.addValue("hopNr", item.hopNr);
                                hopVal.addValue("hopMs", item.ms);
                                hopVal.addValue("hopLoss", item.lossPerc);
                                hopVal.addValue("hopIp", item.ip);
                                hopVal.addValue("hopHost", item.host);
                                hopLog.Add(hopVal);

                            }
                            else if (item.hopNr == 6)
                            {
                                health.AppendLine("---[...]");
                            }
                        }

                        // Both flags are set by getHopList; "more" marks that the listing was
                        // shortened.
                        if (highRateLoss)
                        {
                            log4.Debug("High rate loss detected + added");
                            hopOVVal.addValue("highRateLoss", "true");
                        }

                        if (targetDiffersVal)
                        {
                            hopOVVal.addValue("targetDiffers", "true");
                        }

                        if (listHop.Count > MAX_HOPS_TO_DISPLAY)
                        {
                            hopOVVal.addValue("more", "true");
                        }

                        hopLog.ForEach(item => hopOVVal.addValue("items", item));

                        result.addValue("hopList", hopOVVal);

                        health.AppendLine("");
                    }
                    catch (Exception e)
                    {
                        // Pathping or parsing failures are only logged; the ping results above
                        // stay in the report.
                        log4.Error("Unknown error while Pathping", e);
                    }

                    //Clears all health values for a new fresh calc, delete everything out of lists!
                    measurements.Clear();
                    lock (pingErrorLock)
                    {
                        errors.Clear();
                    }
                    // performedPings is reset together with errors, so the all-failed comparison
                    // starts again from zero counts.
                    performedPings = 0;

                    // The timer is restarted only here, so no pings are sent during the pause, the
                    // evaluation or the pathping run.
                    this.pingTimer.Start();


                }//ping timer test END


            }
            catch (Exception e)
            {
                // A failure anywhere in the reporting path sets Error; Start at the end is then
                // not reached and the timer stays stopped.
                log4.Error("PingLatencyFuncs, calc", e);
                result.State = ResultState.Error;
                health.AppendLine("An unknown error has occured during the calculation of the ping latency");
                result.addValue("unknownErr", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
            }

            // The text report is built on every path and returned as the message.
            result.Message = health.ToString();
            return result;
        }

        /// <summary>
        /// Runs on a thread-pool thread every 5 s; sumLock keeps a tick from running alongside
        /// getAvgMeasurement or another tick.
        /// </summary>
        private void pingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (this.sumLock)
            {
                sendPing();
            }
        }

        /// <summary>
        /// A reply with a non-success status adds 5000 ms to measurements and also a failure entry;
        /// an exception adds only a failure entry. Successful round trips above 5000 ms are capped
        /// at 5000.
        /// </summary>
        private void sendPing()
        {
            try
            {
                Ping pingSender = new Ping();
                PingReply latency = null;

                try
                {
                    latency = pingSender.Send(host);

                    if (latency.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        if (latency.RoundtripTime > 5000)
                        {
                            this.measurements.Add(5000);
                        }
                        else
                        {
                            this.measurements.Add(latency.RoundtripTime);
                        }
                    }
                    else
                    {
                        this.measurements.Add(5000);

                        lock (pingErrorLock)
                        {
                            this.errors.Add(DateTime.Now, latency.Status.ToString());
                        }
                    }
                }
                catch (PingException pe)
                {
                    log4.Error(("PingLatency sendPing, host: " + host), pe);
                    lock (pingErrorLock)
                    {
                        this.errors.Add(DateTime.Now, IPStatus.Unknown.ToString());
                    }
                }
                catch (Exception e)
                {
                    log4.Error("PingLatency sendPing, normal exception, host: " + host, e);
                    lock (pingErrorLock)
                    {
                        this.errors.Add(DateTime.Now, IPStatus.Unknown.ToString());
                    }
                }
            }
            finally
            {
                // The increment sits in finally, so pings that threw are counted too.
                this.performedPings++;
            }
        }

        /// <summary>
        /// Returns pathping's whole standard output for the host, or an empty string when the text
        /// is not a valid host name or address.
        /// </summary>
        private string deeperAnalytics(string host)
        {
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
            {
                return string.Empty;
            }

            ProcessStartInfo si = new ProcessStartInfo(CMD_EXE, CMD_PARAM + " " + host);
            si.CreateNoWindow = true;
            si.WindowStyle = ProcessWindowStyle.Hidden;
            // Redirecting standard output requires UseShellExecute to be false; no window is
            // shown.
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;

            Process pingProcess = new Process();
            pingProcess.StartInfo = si;
            pingProcess.Start();

            // Waits at most 90 s, then reads all remaining output.
            pingProcess.WaitForExit(1000 * 90);
            return pingProcess.StandardOutput.ReadToEnd();

        }


        ///<summary>
        ///Parses a pathping result string into an list with PathHops. 
        ///</summary>
        private List<PathHop> getHopList(string pathpingInput)
            {
                // Lines are read only between the statistics header (German or English wording)
                // and the trace-complete line. Each line in that range that parses becomes one
                // PathHop, in the order read.
                List<PathHop> returnList = new List<PathHop>();
                using (StringReader reader = new StringReader(pathpingInput))
                {
                    string readLine = string.Empty;
                    string readLine_Parsett = string.Empty;
                    string readLine_Parsett2 = string.Empty;
                    bool startreading = false;
                    bool stopreading = false;
                    // The loop ends at end of input or once a terminator line has been seen.
                    while ((readLine = reader.ReadLine()) != null && !stopreading)
                    {
                        // Lower-casing lets the header and terminator matches work whatever the
                        // casing.
                        readLine = readLine.ToLower().Trim();
                        try
                        {
                            if (readLine.Contains("abs. zeit") || readLine.Contains("lost/sent"))
                            {
                                startreading = true;
                                continue;
                            }

                            if (readLine.Contains("ablaufverfolgung beendet") || readLine.Contains("trace complete"))
                            {
                                stopreading = true;
                            }
                            else if (startreading && !stopreading)
                            {
                                // Blank rows and rows containing a bar are skipped.
                                if (string.IsNullOrEmpty(readLine.Trim()) || readLine.Contains("|"))
                                {
                                    continue;
                                }

                            PathHop phop = new PathHop();
                            phop.errorHop = false; //initial value, it will be checked after things like localhost etc have been excluded, see below
                            // The text before the first space is the hop number; a line that does
                            // not start with a number throws and is skipped by the catch below.
                            int firstSep = readLine.IndexOf(" ");
                            string sHopNr = readLine.Substring(0, firstSep);
                            phop.hopNr = int.Parse(sHopNr);

                            readLine_Parsett = readLine.Substring(firstSep);
                            readLine_Parsett = readLine_Parsett.Trim();

                            // Rows without a percent sign carry no statistics, so the rest of the
                            // line is taken as the address.
                            if (!readLine_Parsett.Contains('%'))
                            {
                                // [IP] ( IPV6)
                                    phop.ip = readLine_Parsett.Substring(0);
                                }
                                else
                                {
                                    // "---" stands for no RTT; ms then stays 0.
                                    if (readLine_Parsett.Contains("---"))
                                    {
                                        phop.msStr = "---";
                                    }
                                    else
                                    {
                                        // Example: for "12ms" the text before ms is "12"; a value
                                        // that does not parse sets ms to -1.
                                        firstSep = readLine_Parsett.IndexOf("ms");
                                        phop.msStr = readLine_Parsett.Substring(0, firstSep);
                                        try
                                        {
                                            phop.ms = int.Parse(phop.msStr);
                                        }
                                        catch
                                        {
                                            phop.ms = -1;
                                        }

                                    }

                                    // Loss is read from the three characters before the last
                                    // percent sign on the row. Example: "=  0%" gives "  0" and so
                                    // 0; "=50%" gives "=50", which becomes 50.
                                    firstSep = readLine_Parsett.LastIndexOf("%");
                                    string sLossCount = readLine_Parsett.Substring(firstSep - 3, 3);

                                    // strip a leading "=" from the loss value
                                    if (sLossCount.Contains("="))
                                    {
                                        sLossCount = sLossCount.Substring(1);
                                    }

                                    phop.lossPercStr = sLossCount;

                                    phop.lossPerc = int.Parse(sLossCount.Trim());

                                    // The address follows the last percent sign.
                                    firstSep++;

                                    // [IP] ( IPV6)
                                    readLine_Parsett2 = readLine_Parsett.Substring(firstSep).Trim();
                                phop.ip = readLine_Parsett2;
                                }

                                try
                                {
                                    // The host name comes from a DNS lookup of the address, falls
                                    // back to the older reverse lookup, and is "---" when both
                                    // fail.
                                    phop.host = Dns.GetHostEntry(phop.ip).HostName;
                                }
                                catch
                                {
                                    try
                                    {
                                        phop.host = Dns.GetHostByAddress(phop.ip).HostName;
                                    }
                                    catch
                                    {
                                        phop.host = "---";
                                    }
                                }

                                //Error hops checks
                                if (phop.hopNr > 0)
                                {
                                    // Hop 0 is never flagged. Any partial loss flags the hop; for
                                    // example, a loss of 30 flags it.
                                    if (phop.lossPerc > 0 && phop.lossPerc < 100)
                                    {
                                        phop.errorHop = true;
                                    }
                                    // Looks up the previous hop by position hopNr - 1, which
                                    // relies on hops being added in order from 0. An equal,
                                    // resolved host name on two consecutive hops flags the later
                                    // one.
                                    if (returnList[phop.hopNr - 1].host.Equals(phop.host) && !phop.host.Equals("---"))
                                    {
                                        phop.errorHop = true;
                                    }
                                    // Total loss also raises highRateLoss for the whole trace.
                                    if (phop.lossPerc >= 100)
                                    {
                                        phop.errorHop = true;
                                        highRateLoss = true;
                                    }
                                }


                                firstSep = readLine_Parsett2.IndexOf(" ");
                                returnList.Add(phop);
                            }
                        }
                        catch (Exception)
                        {
                            // Any parse or lookup failure drops just this line.
                            continue;
                        }
                    }

                    //Ping target doesn't match the address of the last hop, e.g. because a host name was configured

                    if (returnList.Count > 0 && !this.host.Contains(returnList[returnList.Count - 1].ip))
                    {
                        targetDiffersVal = true;
                    }

                    // Records the field host, which getPingLatencyHealth set for this call.
                    lastHostIP = host;
                }

                return returnList;
            }
            ///<summary>
            ///Removes measure errors (timeouts) which are older than "outOfDateIntervalSpan" from check interval.
            ///</summary>
            private void cleanUpPingMeasurements(TimeSpan outOfDateIntervalSpan)
            {

                // Works on a copy so entries can be removed while the original is enumerated; the
                // copy then replaces errors. Callers hold pingErrorLock. Example: with a 5-minute
                // span, a failure logged 7 minutes ago is removed and one from 2 minutes ago
                // stays.
                Dictionary<DateTime, string> newErrors = new Dictionary<DateTime, string>(this.errors);
                try
                {
                    log4.Debug("in pingErrorLock " + host);
                    foreach (KeyValuePair<DateTime, string> item in this.errors)
                    {
                        try
                        {
                            if ((DateTime.Now - item.Key) > outOfDateIntervalSpan)
                            {
                                //out of date
                                newErrors.Remove(item.Key);
                            }
                        }
                        catch (Exception)
                        {
                            // On an exception, the same age check is retried once after a 5 s
                            // pause; a second failure is only logged.
                            Thread.Sleep(5000);
                            try
                            {
                                if ((DateTime.Now - item.Key) > outOfDateIntervalSpan)
                                {
                                    //out of date
                                    newErrors.Remove(item.Key);
                                }
                            }
                            catch (Exception e)
                            {
                                log4.Debug("Exception in Removing (1). ", e);
                            }
                        }
                    }
                }
                catch 
                {

                    log4.Debug("in pingErrorLock " + host +" exception occured");
                    // If the enumeration itself fails, the whole pass is retried once after 5 s.
                    Thread.Sleep(5000);
                    try
                    {
                        foreach (KeyValuePair<DateTime, string> item in this.errors)
                        {
                            try
                            {
                                if ((DateTime.Now - item.Key) > outOfDateIntervalSpan)
                                {
                                    //out of date
                                    newErrors.Remove(item.Key);
                                }
                            }
                            catch (Exception)
                            {
                                Thread.Sleep(5000);
                                try
                                {
                                    if ((DateTime.Now - item.Key) > outOfDateIntervalSpan)
                                    {
                                        //out of date
                                        newErrors.Remove(item.Key);
                                    }
                                }
                                catch
                                {
                                    log4.Debug("CException in Removing (2).  ");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Exception in cleanup routine (2nd Enumeration Retry ", e);
                    }
                }
                // errors is replaced by a new dictionary, not cleared in place.
                this.errors = new Dictionary<DateTime, string>(newErrors);

            }
            ///<summary>
            ///Calculates the average measures in this interval. 
            ///</summary>
            private double getAvgMeasurement()
            {
                // Each value is cast to int before summing. An empty list or a zero sum returns 0,
                // which the caller turns into 5000 only when the list is empty. Example: 20, 30
                // and 5000 sum to 5050, and 5050 / 3 rounds to 1683.3.
                double sum = 0;
                log4.Debug("Before lock avgMeasure");
                lock (this.sumLock)
                {
                    log4.Debug("in lock avgMeasure");
                    foreach (long s in this.measurements)
                    {
                        int cast = (int)s;
                        sum = sum + cast;
                    }
                    if (sum == 0 || this.measurements.Count == 0)
                    {
                        return 0;
                    }
                    else
                    {
                        return Math.Round((sum / this.measurements.Count), 1);
                    }

                }
            }



    }//class

    /// <summary>
    /// One row of parsed pathping output. ms is the hop RTT, -1 when unparsable and 0 when shown as
    /// "---". lossPerc is read from the last percent column, host is the resolved name or "---",
    /// and errorHop marks partial or total loss or a name repeated from the previous hop.
    /// </summary>
    class PathHop
    {
        public int hopNr;
        public String msStr;
        public int ms;
        public String lossPercStr;
        public int lossPerc;
        public string ip;
        public string host;
        public bool errorHop;

    }
}
