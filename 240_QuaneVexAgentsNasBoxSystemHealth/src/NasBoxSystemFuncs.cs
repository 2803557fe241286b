/*
 * Polls a network storage box through its HTTP admin pages and builds a Result from what it finds,
 * plus a readable report in Message. getSystemHealthInformationV2 runs the steps in order: a ping
 * with one retry, a login that fills a shared cookie container, and a one-time check of which of
 * two page layouts the box serves. It then reads the system summary, the event log and the chart
 * data, and finally logs out. The cookies, the detected layout and the report builder are instance
 * state that every request shares. The first summary also starts a ten-second timer whose
 * CpuUsageElapsed samples are averaged and reset by each later summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Timers;
using System.Web;
using log4net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.NasBoxSystemHealthAgent
{
    public class NasBoxSystemFuncs
    {
        /// <summary>
        /// Copied from the latest call. CpuUsageElapsed reads these fields, not its own parameters,
        /// so they must hold current values before the timer fires.
        /// </summary>
        private string ip = string.Empty;
        private string password = string.Empty;
        /// <summary>
        /// CPU limit in percent, replaced on every health call. getSystemSummary compares either
        /// the averaged timer samples or the first single reading against it, using a strict
        /// greater-than.
        /// </summary>
        private int maxCpuUsage = 90;
        /// <summary>
        /// Stays null until the first summary on a box that supports CPU checks. From then on it
        /// lives as long as the instance, and each later summary stops it, reads the samples and
        /// restarts it.
        /// </summary>
        private Timer cpuTimer;
        /// <summary>
        /// Holds the running sum of the timer's CPU samples, not their average, until
        /// getSystemSummary divides it by cpuChecks and resets both to zero.
        /// </summary>
        private double avgUsage;
        /// <summary>
        /// Number of samples added since the last summary. A tick that fails adds nothing to either
        /// field.
        /// </summary>
        private double cpuChecks;
        /// <summary>
        /// Titles of non-info log events that getLogSummary should not count as bad. Each health
        /// call rebuilds the list from its raw argument.
        /// </summary>
        private List<string> negativeEvents = new List<string>();

        /// <summary>
        /// Session cookies. The field stays null until doLoginV2 first creates the container, and
        /// the same container is then reused by every later request, including those sent from the
        /// timer thread.
        /// </summary>
        private CookieContainer loginCookie = null;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(NasBoxSystemHealthAgent));

        /// <summary>
        /// Used as a GET probe for the older page layout, which counts as detected only if the
        /// reply parses as a JSON object.
        /// </summary>
        private readonly string SYSTEM_INFO_URI = "http://{0}/adm/getmain.php?fun=systatus&update=1&262";
        /// <summary>
        /// Used as a POST probe and data endpoint for the newer layout, which counts as detected
        /// only if the reply parses as a JSON array.
        /// </summary>
        private readonly string SYSTEM_INFO_V5 = "http://{0}/adm/setmain.php";

        /// <summary>
        /// The report text. Each health call resets it, the steps append to it, and its final text
        /// is copied into result.Message. Login failures on the timer thread also append here.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Holds the detected page layout. It is set again only while it is still NotDetected, so a
        /// successful detection is kept for all later calls on this instance.
        /// </summary>
        NasboxMethodInfo knownMethod = new NasboxMethodInfo();

        public NasBoxSystemFuncs()
        {
            this.knownMethod.Method = NasboxMethod.NotDetected;
        }

        /// <summary>
        /// Runs one full health check and returns the result object it was given, filled in. HTTP
        /// steps run only if result.State is still Ok after the ping, and summary, log and chart
        /// reads only if it is still Ok after login; logout always runs. negativeEventsRaw is split
        /// on the separator "|,|": "A|,|B" yields the titles A and B, and with empty entries
        /// dropped, "A|,||,|B" gives the same two titles.
        /// </summary>
        public Result getSystemHealthInformationV2(string ip, string password, int maxCpuUsage, string negativeEventsRaw, Result result)
        {

            // Stored so that the timer callback and the helpers, which read fields rather than
            // parameters, see the same box.
            this.ip = ip;
            this.password = password;
            this.maxCpuUsage = maxCpuUsage;

            // A fresh builder per call, so the report holds only this run's lines.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Nasbox System Health");
            oldMessage.AppendLine("-----------------------------------------------");


            // Created only when absent, with the CPU limit and the percent unit. Memory, CPU and
            // temperature readings are later set on it by name.
            if (result.MeasurementValues == null) { result.MeasurementValues = new MeasurementValues(maxCpuUsage, MeasurementUnit.Percent); }
            try
            {
                if (string.IsNullOrEmpty(negativeEventsRaw))
                {
                    negativeEvents = new List<string>();
                }
                else
                {
                    negativeEvents = new List<string>(negativeEventsRaw.Split(new[] { "|,|" }, StringSplitOptions.RemoveEmptyEntries));
                }

                System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
                PingReply reply = null;
                bool pingFailed = false;
                try
                {
                    // IPAddress.Parse accepts only a literal address, so a host name throws here
                    // and is caught just below.
                    reply = ping.Send(System.Net.IPAddress.Parse(ip));
                    if (reply.Status != IPStatus.Success) { pingFailed = true; }
                }
                catch (Exception)
                {
                    pingFailed = true;
                }
                if (pingFailed)
                {
                    // A first attempt that throws or does not succeed gets exactly one retry. If
                    // this second send throws, the exception reaches the outer catch, which
                    // records the same pingFail key.
                    reply = ping.Send(System.Net.IPAddress.Parse(ip));
                }
                // Only the retry's status decides, so a failed first ping followed by a successful
                // retry leaves the result Ok.
                if (reply.Status != IPStatus.Success)
                {
                    result.State = ResultState.Critical;
                    oldMessage.AppendLine("--NasBox could not be pinged, received status " + reply.Status.ToString());

                    // The critical entry carries the ping status text under statusCode so the
                    // reason is kept alongside the report line.
                    var sVal = new ResultValue(ResultState.Critical);
                    sVal.addValue("statusCode", reply.Status.ToString());

                    result.addValue("pingFail", sVal);
                }

                log4.Debug("Used IP:" + ip);
            }
            catch (Exception e)
            {
                // Reached for an unparsable address or a throwing retry. Unlike the status branch
                // above, the pingFail entry added here has no status code.
                log4.Error("NasBoxFuncs ping error", e);
                result.State = ResultState.Critical;
                oldMessage.AppendLine("--NasBox could not be pinged!");
                result.addValue("pingFail", new ResultValue(ResultState.Critical));

            }

            // A critical ping, or a result passed in already non-Ok, skips login and all queries.
            // Only logout below still runs.
            if (result.State == ResultState.Ok)
            {

                try
                {
                    // Login has to come first because every later request sends loginCookie, which
                    // this call fills.
                    result = doLoginV2(ip, password, result);
                    if (result.State == ResultState.Ok)
                    {
                        try
                        {
                            // Detection runs only while no layout is known, so after one success
                            // later calls skip the two probe requests.
                            if (knownMethod.Method == NasboxMethod.NotDetected)
                            {
                                knownMethod = getNasboxMethodInfo(ip);
                                // A layout whose base URL comes back empty is treated as not
                                // detected. Marking the result critical here does not stop the
                                // summary call below.
                                if (knownMethod.Method == NasboxMethod.NotDetected || string.IsNullOrEmpty(knownMethod.getBaseUrl(ip)))
                                {
                                    oldMessage.AppendLine("--No system information available (all known methods failed)");
                                    result.State = ResultState.Critical;
                                    result.addValue("noSystemInfo", new ResultValue(ResultState.Critical));
                                }
                            }
                            log4.Debug("Detected Nasbox Method: " + knownMethod.ToString());
                            // The summary catches its own errors, so this catch is reached only if
                            // something outside its try, such as the log line above, throws.
                            result = getSystemSummary(result);
                        }
                        catch (Exception)
                        {
                            oldMessage.AppendLine("--No system information available (all known methods failed)");
                            result.State = ResultState.Critical;
                            result.addValue("noSystemInfo", new ResultValue(ResultState.Critical));
                        }

                        // Log and chart reads each sit in their own try, so one failure does not
                        // stop the other. A chart failure leaves no trace in the result.
                        try
                        {
                            result = getLogSummary(result);
                        }
                        catch (Exception e)
                        {
                            log4.Error("NasBox System, no events", e);
                            oldMessage.AppendLine("--No event log information available (all known methods failed)");
                            result.State = ResultState.Critical;
                            result.addValue("noEventInfo", new ResultValue(ResultState.Critical));
                        }
                        try
                        {
                            result = getChartInfo(result);

                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Logout runs on every path, including after a failed ping, and it swallows its own
            // errors.
            doLogout(ip);
            result.Message = oldMessage.ToString();
            return result;
        }


        /// <summary>
        /// Posts the monitor update action and scans the properties under "series". Names
        /// containing Memory, FAN or TEMP become Warning-level, informational chartData entries
        /// with a %, RPM or C suffix, and only TEMP readings also go into MeasurementValues. For
        /// example, "CPU TEMP": 45 becomes an entry with val "45 C" and the measurement CPU TEMP =
        /// 45. Any error is logged and the result is returned with whatever entries were already
        /// added.
        /// </summary>
        private Result getChartInfo(Result result)
        {
            //fun=monitor&action=update
            HttpWebRequest request = null;


            try
            {

                request = (HttpWebRequest)WebRequest.Create(knownMethod.getBaseUrl(this.ip));
                // Sends the session cookies from login; without them the admin page would not
                // treat the request as logged in.
                request.CookieContainer = loginCookie;

                string postData = "fun=monitor&action=update";
                var data = Encoding.UTF8.GetBytes(postData);

                request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                request.Method = "POST";
                request.ContentLength = data.Length;
                request.Timeout = 15000;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (var streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
                {

                    var jsonString = streamReader.ReadToEnd();

                    // Every child of "series" must be a property with a scalar value. A nested
                    // object or array fails the JValue cast and ends the loop through the catch
                    // below.
                    foreach (JProperty item in JObject.Parse(jsonString)["series"].Children())
                    {
                        ResultValue critVal = null;
                        if (item.Name.Contains("Memory"))
                        {

                            critVal = new ResultValue(ResultState.Warning);
                            critVal.addValue("name", item.Name);

                            critVal.addValue("val", ((JValue)item.Value).Value.ToString() + "%");


                        }
                        // These checks are separate ifs and the keyword match is case-sensitive. A
                        // name matching more than one keyword keeps only the last entry built; for
                        // example, "FAN TEMP" is reported in C.
                        if (item.Name.Contains("FAN"))
                        {

                            critVal = new ResultValue(ResultState.Warning);
                            critVal.addValue("name", item.Name);
                            critVal.addValue("val", ((JValue)item.Value).Value.ToString() + " RPM");

                        }
                        if (item.Name.Contains("TEMP"))
                        {

                            critVal = new ResultValue(ResultState.Warning);
                            critVal.addValue("name", item.Name);
                            critVal.addValue("val", ((JValue)item.Value).Value.ToString() + " C");




                            // The number is parsed from the value's string form with the current
                            // culture.
                            result.MeasurementValues.setValue(item.Name, double.Parse(((JValue)item.Value).Value.ToString()));

                        }

                        if (critVal != null)
                        {
                            result.addValue("chartData", critVal);

                        }
                    }
                }


            }
            catch (Exception e)
            {
                log4.Error("Terra System NAS chart data ", e);
            }

            return result;

        }

        /// <summary>
        /// Sends a GET to the logout page with the session cookies and disposes the response
        /// unread, ignoring any error. loginCookie is kept, so the next login reuses the same
        /// container.
        /// </summary>
        private void doLogout(String ip)
        {
            try
            {
                string path = "http://" + ip + "/adm/logout.php";
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path);
                request.Method = "GET";
                request.CookieContainer = loginCookie;

                using (var logResponse = (HttpWebResponse)request.GetResponse())
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the status page and collects CPU load, memory load, uptime and the hardware
        /// readings accepted by isKnownHardwareProperty. It merges version data from
        /// getVersionInfo, then adds productInfo, sysInfo and hardwareInfo values along with report
        /// lines. The new layout is queried by POST and answers with a JSON array whose second
        /// element holds the data; the old layout is a plain GET answered with a flat JSON object.
        /// Any exception, including one from getVersionInfo, marks the result critical under
        /// noSysSumm.
        /// </summary>
        private Result getSystemSummary(Result result)
        {

            HttpWebRequest request = null;


            try
            {

                request = (HttpWebRequest)WebRequest.Create(knownMethod.getBaseUrl(ip));
                request.CookieContainer = loginCookie;
                if (knownMethod.Method == NasboxMethod.New)
                {
                    //You need to prepare the post for V5, it needs to be a post always.
                    string postData = "fun=setstatus&action=update&params=[]";
                    var data = Encoding.UTF8.GetBytes(postData);

                    request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                    request.Method = "POST";
                    request.ContentLength = data.Length;
                    // The 15-second timeout is set only on this POST branch; the old-layout GET
                    // keeps the request's default timeout.
                    request.Timeout = 15000;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }

                var logResponse = (HttpWebResponse)request.GetResponse();



                double cpuUsage = 0;
                // -1 marks memory as not reported, and the memory section further down is then
                // skipped entirely.
                double memUsage = -1;
                string uptime = string.Empty;
                string prodStr = string.Empty;

                


                string softVersion = string.Empty;

                // Dictionary.Add throws on a repeated key, which would send the whole summary to
                // the outer catch.
                Dictionary<string, string> hardwareInfo = new Dictionary<string, string>();
                using (var streamReader = new StreamReader(logResponse.GetResponseStream()))
                {

                    var jsonString = streamReader.ReadToEnd();

                    JToken data = null;
                    try
                    {
                        if (knownMethod.Method == NasboxMethod.New)
                        {
                            data = JArray.Parse(jsonString)[1];
                        }
                        else
                        {
                            data = JObject.Parse(jsonString);
                        }
                    }
                    catch (Exception e)
                    {
                        // A parse error is only logged. data then stays null, the loops below
                        // throw, and the outer catch marks the summary critical.
                        log4.Error("NasboxSystem json parse error", e);
                    }
                    log4.Debug("#1: got  json system string: " + jsonString);

                    // In the new layout the readings sit in a list that follows a "key" property
                    // naming the device model, so that list has to be found first.
                    if (knownMethod.Method == NasboxMethod.New)
                    {
                        JToken devData = null;
                        // Each child is scanned for a "key" property equal to one of four device
                        // keys, and the value of the next sibling property is taken as the device
                        // data. The break leaves only the inner loop, so a match in a later child
                        // replaces an earlier one.
                        foreach (JToken item in data.Children())
                        {

                            //find path DATA for device
                            foreach (var prop in item.Children())
                            {
                                if (prop.Type == JTokenType.Property)
                                {
                                    JProperty p = (JProperty)prop;
                                    if (p.Name == "key")
                                    {
                                        if (((JValue)p.Value).Value.ToString() == "NASBOX5G2"
                                            || ((JValue)p.Value).Value.ToString() == "NASBOX5G3"
                                        || ((JValue)p.Value).Value.ToString() == "N8900"
                                        || ((JValue)p.Value).Value.ToString() == "N8800PROv2"
                                        )
                                        {
                                            devData = ((JProperty)prop.Next).Value;

                                            break;
                                        }
                                    }
                                }
                            }

                        }

                        // If no device key matched, devData is null, this loop throws, and the
                        // summary ends critical through the outer catch.
                        foreach (JToken ite in devData.Children())
                        {
                            string key = ((JValue)ite["key"]).Value.ToString();

                            string val = string.Empty;
                            try
                            {

                                // A missing or non-scalar value is logged and leaves val empty.
                                // The cpu and mem branches below then fail to parse it and abort
                                // the summary.
                                val = ((JValue)ite["value"]).Value.ToString();

                            }
                            catch (Exception e)
                            {
                                log4.Error("TerraNas getSystemSummary, failed for key " + key, e);
                            }

                            if (key == "cpu_loading")
                            {
                                var valS = val;
                                // A percent sign is stripped and a comma is read as a decimal
                                // point, so "12,5 %" becomes "12.5" and parses as 12.5 in the
                                // invariant culture.
                                if (valS.Contains("%")) valS = valS.Replace("%", "").Trim();
                                cpuUsage = double.Parse(valS.Replace(",", "."), CultureInfo.InvariantCulture);

                            }
                            else if (key == "mem_loading")
                            {
                                var valS = val;
                                if (valS.Contains("%")) valS = valS.Replace("%", "").Trim();
                                memUsage = double.Parse(valS.Replace(",", "."), CultureInfo.InvariantCulture);
                                result.MeasurementValues.setValue("Memory Usage", memUsage);
                            }
                            else if (this.isKnownHardwareProperty(key))
                            {
                                if (val != null)
                                {
                                    hardwareInfo.Add(key, val);
                                }
                            }
                        }
                    }

                    // This loop serves the old layout's flat object. For the new layout, data's
                    // children are the objects scanned above rather than properties, so nothing
                    // here matches.
                    foreach (JToken item in data.Children())
                    {
                        if (item.Type == JTokenType.Property)
                        {
                            JProperty p = (JProperty)item;
                            if (p.Name == "cpu_loading")
                            {
                                // Old-layout values are parsed as they stand with the current
                                // culture; no percent sign or comma is handled here.
                                cpuUsage = double.Parse(((JValue)p.Value).Value.ToString());
                            }
                            else if (p.Name == "mem_loading")
                            {
                                memUsage = double.Parse(((JValue)p.Value).Value.ToString());
                                result.MeasurementValues.setValue("Memory Usage", memUsage);
                            }
                            else
                            {
                                // Only names accepted by isKnownHardwareProperty with a non-null
                                // value are kept for the hardware section.
                                if (this.isKnownHardwareProperty(p.Name) && ((JValue)p.Value).Value != null)
                                {

                                    hardwareInfo.Add(p.Name, ((JValue)p.Value).Value.ToString());

                                }
                                if (p.Name == "up_time")
                                {
                                    // May be overridden below if the version page reports an
                                    // uptime.
                                    uptime = ((JValue)p.Value).Value.ToString();
                                }


                            }
                        }



                    }



                }

                // Version-page values take precedence; an "uptime" entry from getVersionInfo
                // replaces any up_time read from the status page.
                var versInfo = getVersionInfo();
                if (versInfo.ContainsKey("uptime"))
                {
                    uptime = versInfo["uptime"];
                }
                if (versInfo.ContainsKey("productStr"))
                { prodStr = versInfo["productStr"]; }
                if (versInfo.ContainsKey("softwareversion"))
                {
                    softVersion = versInfo["softwareversion"];
                }

                // productInfo is added even when all three values are empty, so the key is always
                // present after a successful summary.
                ResultValue valPL = new ResultValue();
                if (!string.IsNullOrEmpty(prodStr))
                {
                    oldMessage.AppendLine("--Product: " + prodStr);
                    valPL.addValue("prod", prodStr);
                }
                if (!string.IsNullOrEmpty(softVersion))
                {
                    oldMessage.AppendLine("--SW-Version: " + softVersion);
                    valPL.addValue("swvers", softVersion);
                }

                if (!string.IsNullOrEmpty(uptime))
                {
                    oldMessage.AppendLine("--Uptime: " + uptime);
                    valPL.addValue("uptime", uptime);

                }
                result.addValue("productInfo", valPL);

                oldMessage.AppendLine();

                oldMessage.AppendLine("System Summary");
                oldMessage.AppendLine("-----------------------------------------");

                ResultValue cpuVal = new ResultValue();

                bool cpuCritical = false;
                // Product strings containing any of three lower-cased model markers get no CPU
                // check. An empty product string passes this test, so the box is checked.
                if (!prodStr.ToLower().Contains("nasbox4") && !prodStr.ToLower().Contains("racknas4") && !prodStr.ToLower().Contains("terranas"))
                {
                    // On later runs the timer has been summing samples since the previous summary.
                    // Rounding to one decimal, samples 10, 20 and 25 give 55 / 3 = 18.3.
                    if (cpuTimer != null)
                    {
                        // Stopped while the sum is read and reset, then restarted below, so the
                        // next average starts from zero.
                        cpuTimer.Stop();
                        if (cpuChecks > 0)
                        {

                            avgUsage = Math.Round(avgUsage / cpuChecks, 1);
                        }
                        else
                        {
                            // With no samples collected the reported value is 0, which counts as
                            // OK for any non-negative limit.
                            avgUsage = 0;

                        }


                        // The comparison is strict, so an average equal to the limit is still OK.
                        if (avgUsage > maxCpuUsage)
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("CPU Usage was too high : " + avgUsage.ToString() + " %");
                            cpuVal.addValue("cpuValState", ResultState.Critical);
                            cpuCritical = true;
                        }
                        else
                        {
                            oldMessage.AppendLine("CPU Usage was OK : " + avgUsage.ToString() + " %");
                            cpuVal.addValue("cpuValState", ResultState.Ok);
                        }
                        cpuVal.addValue("cpuVal", avgUsage);
                        result.MeasurementValues.setValue("CPU Usage", avgUsage);
                        avgUsage = 0;
                        cpuChecks = 0;
                        cpuTimer.Start();
                    }
                    else
                    {


                        // First run on this instance: this starts the ten-second sampler and
                        // judges the single reading from this response instead.
                        cpuTimer = new Timer();
                        cpuTimer.Interval = 10000;
                        // The handler reads the ip and password fields at each tick, so values
                        // from a later health call are picked up.
                        cpuTimer.Elapsed += (d, e) => CpuUsageElapsed(this.ip, this.password);
                        cpuTimer.Start();

                        result.MeasurementValues.setValue("CPU Usage", cpuUsage);

                        if (cpuUsage > maxCpuUsage)
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--CPU Usage was too high : " + cpuUsage.ToString() + " %");
                            cpuVal.addValue("cpuValState", ResultState.Critical);
                            cpuCritical = true;


                        }
                        else
                        {
                            oldMessage.AppendLine("--CPU Usage was OK : " + cpuUsage.ToString() + " %");
                            cpuVal.addValue("cpuValState", ResultState.Ok);
                        }
                        cpuVal.addValue("cpuVal", cpuUsage);
                    }

                }
                else
                {
                    // Models without CPU support get a Warning-level state and a noCpu marker, but
                    // summaryState below still reads Ok.
                    cpuVal.addValue("cpuValState", ResultState.Warning);
                    oldMessage.AppendLine("No cpu check supported on NASBOX4");
                    cpuVal.addValue("noCpu", "nb4");
                }



                if (memUsage != -1)
                {
                    // Memory uses a fixed limit of 90 that is independent of maxCpuUsage.
                    // Exceeding it only adds a Warning-level state and never changes result.State.
                    if (memUsage > 90)
                    {
                        cpuVal.addValue("memUsageState", ResultState.Warning);
                        oldMessage.AppendLine("--INFO: Memory Usage was too high: " + memUsage.ToString() + " %");

                    }
                    else
                    {
                        cpuVal.addValue("memUsageState", ResultState.Ok);
                        oldMessage.AppendLine("--Memory Usage OK: " + memUsage.ToString() + " %");
                    }
                    cpuVal.addValue("memUsage", memUsage);

                }
                // summaryState reflects the CPU check only; memory never raises it.
                if (cpuCritical)
                {
                    cpuVal.addValue("summaryState", ResultState.Critical);
                }
                else
                {
                    cpuVal.addValue("summaryState", ResultState.Ok);
                }

                result.addValue("sysInfo", cpuVal);

                oldMessage.AppendLine();

                ////*** General Hardware Points
                var resultEntries = new List<ResultValue>();
                // Counts the entries judged good, which decides the overall hardware state below.
                int succ = 0;
                foreach (KeyValuePair<string, string> entry in hardwareInfo)
                {
                    ResultValue rv = null;
                    // New-layout readings carry no OK or error text, so each one is informational
                    // and counts as a success, which makes hardwareInfo Ok for this layout.
                    if (knownMethod.Method == NasboxMethod.New)
                    {
                        //does not have state ok and so on, hence all data can be just informational
                        oldMessage.AppendLine("--INFO: " + entry.Key + ": " + entry.Value);
                        rv = new ResultValue(ResultState.Warning);
                        succ++;
                    }
                    else
                    {
                        if(entry.Key == "cpu_loading") { continue; } //exclude this
                        // Old-layout readings must say "ok" in any letter case: "OK" passes, while
                        // "Fail" marks the entry and the result critical.
                        if (entry.Value.ToLower() != "ok")
                        {
                            rv = new ResultValue(ResultState.Critical);
                            oldMessage.AppendLine("--Error: " + entry.Key + ": " + entry.Value);
                            result.State = ResultState.Critical;
                        }
                        else
                        {
                            rv = new ResultValue(ResultState.Ok);
                            oldMessage.AppendLine("--OK: " + entry.Key + ": " + entry.Value);
                            succ++;
                        }
                    }
                    rv.addValue("name", entry.Key);
                    rv.addValue("value", entry.Value);

                    resultEntries.Add(rv);
                }


                if (resultEntries.Count > 0)
                {
                    ResultValue hwOVVal = null;
                    // One failed entry makes the overall state critical; succCnt records how many
                    // passed, for example 3 of 4.
                    if (succ != resultEntries.Count)
                    {
                        result.State = ResultState.Critical;
                        hwOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        hwOVVal = new ResultValue(ResultState.Ok);
                    }
                    hwOVVal.addValue("succCnt", succ);
                    // Each entry is added under the same "items" key, one call per entry.
                    resultEntries.ForEach(item =>
                    {
                        hwOVVal.addValue("items", item);
                    });
                    result.addValue("hardwareInfo", hwOVVal);
                }









            }
            catch (Exception e)
            {
                log4.Error("Terra Nasbox in get system summary", e);
                result.State = ResultState.Critical;
                oldMessage.AppendLine("--NasBox system summary was not available!");
                result.addValue("noSysSumm", new ResultValue(ResultState.Critical));
            }

            return result;

        }

        /// <summary>
        /// A substring test on the property name. Because &amp;&amp; binds tighter than ||, the
        /// fan_ rule means "contains fan_ but not fan_full_speed", and each other pattern matches
        /// on its own. For example, pw_state and cpu_temp match, fan_full_speed does not, but
        /// cpu_fan_full_speed still matches through cpu_.
        /// </summary>
        private bool isKnownHardwareProperty(string propName)
        {
            if (propName.Contains("sys_fan_speed")
              || propName.Contains("sys_fan_speed2")
            || propName.Contains("sys_temp 2")
             || propName.Contains("sys_temp 1")
              || propName.Contains("sys_fan 1")
           || propName.Contains("sys_fan 2")
            || propName.Contains("fan_") && !propName.Contains("fan_full_speed")
            || propName.Contains("pw_") || propName.Contains("cpu_")
            || propName.Contains("cup_") || propName.Contains("cpu_fan"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the log section. Every recent entry whose status is not INFO and whose title is
        /// not in negativeEvents marks the result critical and adds a badEvents entry with title
        /// and date. The title test is an exact, case-sensitive string match, and old-layout titles
        /// have already had their status digit rewritten, so listed titles must use that rewritten
        /// form. A read error is caught here and marks the result critical under noEventInfo.
        /// </summary>
        private Result getLogSummary(Result result)
        {

            oldMessage.AppendLine();

            oldMessage.AppendLine("Log Summary");
            oldMessage.AppendLine("-----------------------------------------");

            try
            {
                List<ProtocolElement> protocolList = getLatestLogEntries(ip, password);
                bool badEv = false;
                foreach (ProtocolElement item in protocolList)
                {
                    if (item.Status != ProtocolStatus.INFO && !(negativeEvents.Contains(item.Title)))
                    {

                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--Bad Event : " + item.Title + " occured at " + item.PostedOn);
                        badEv = true;
                        ResultValue vr = new ResultValue(ResultState.Critical);
                        vr.addValue("event", item.Title);
                        vr.addValue("date", item.PostedOn.ToString());
                        result.addValue("badEvents", vr);
                    }
                }
                if (!badEv)
                {
                    // The wording says today, but the actual window is the 24 hours before now
                    // that getLatestLogEntries applies.
                    oldMessage.AppendLine("--No bad events found for today (last 24 hours)");
                    result.addValue("noBadEvnt", new ResultValue(ResultState.Ok));
                }

            }
            catch (Exception e)
            {
                log4.Error("NasboxFuncs get protocol information", e);
                result.State = ResultState.Critical;
                oldMessage.AppendLine("--Could not read log information");
                result.addValue("noEventInfo", new ResultValue(ResultState.Critical));

            }

            return result;
        }

        /// <summary>
        /// Stores ip and password in the fields and logs in only if no cookie container exists yet.
        /// It then posts the layout's log query, parses the entries by layout and returns those
        /// from the last 24 hours. Any error is logged and rethrown as a new Exception carrying
        /// only the original message, so its stack trace is not passed on.
        /// </summary>
        public List<ProtocolElement> getLatestLogEntries(string ip, string password)
        {
            this.ip = ip;
            this.password = password;

            HttpWebRequest request = null;
            HttpWebResponse logResponse = null;




            List<ProtocolElement> protocolList = new List<ProtocolElement>();


            try
            {


                // Login happens only when the cookie container is missing; an existing container
                // is used as it is, whatever state its session is in.
                if (loginCookie == null)
                {
                    Result rr = new Result("", 0, "");
                    rr = doLoginV2(ip, password, rr);
                    // doLoginV2 reports failure through State, not by throwing, so the state has
                    // to be checked here.
                    if (rr.State == ResultState.Critical)
                    {
                        log4.Debug("Nasbox Login fail in getLatestLogEntries: " + rr.Message.ToString());
                        throw new Exception("Login failed!");
                    }

                }

                request = (HttpWebRequest)WebRequest.Create(knownMethod.getLogUrl(this.ip));

                var data = Encoding.UTF8.GetBytes(knownMethod.getLogPostData());

            


                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                request.CookieContainer = loginCookie;
                request.ContentLength = data.Length;

           

                using (var stream = request.GetRequestStream())
                {
                      stream.Write(data, 0, data.Length);
                }

                // The body is read from tf below; logResponse is kept only so the finally block
                // can close it.
                logResponse = (HttpWebResponse)request.GetResponse();
                WebResponse tf = request.GetResponse();


                if (tf == null)
                {
                    log4.Debug("TerraNas, log webResponse was null");
                }
                else
                {
                    using (var streamReader = new StreamReader(tf.GetResponseStream()))
                    {

                        string jsContent = streamReader.ReadToEnd().Trim();


                        log4.Debug("#3: got  json log string: " + jsContent);

                        JArray protocolEntries = null;
                        if (knownMethod.Method == NasboxMethod.New)
                        {
                            JArray arr = (JArray)JArray.Parse(jsContent);

                            JToken tmpObj = arr[0];

                            // In the new layout the entries sit under "data" in the array element
                            // that follows the first one.
                            protocolEntries = (JArray)(tmpObj.Next)["data"];
                        }
                        else
                        {
                            JObject arr = JObject.Parse(jsContent);
                            JProperty keyValue = (JProperty)arr.First;
                            // In the old layout the entry array is the value of the object's last
                            // property.
                            protocolEntries = (JArray)((JProperty)arr.Last).Value;
                        }

                        foreach (JObject item in protocolEntries)
                        {
                            ProtocolElement singleElement = new ProtocolElement();

                            string dateString;
                            if (knownMethod.Method == NasboxMethod.New)
                            {
                                singleElement.Title = item["event"].ToString();
                                dateString = item["time"].ToString();
                                // The last character of the time text is cut off before parsing
                                // with the invariant culture; an empty time string would make
                                // Substring throw.
                                singleElement.PostedOn = DateTime.Parse(dateString.Substring(0, dateString.Length - 1), CultureInfo.InvariantCulture, DateTimeStyles.None);
                                var st = item["level"].ToString();
                                // Levels other than these three names leave Status as
                                // ProtocolElement initialised it.
                                switch (st)
                                {
                                    case "info":
                                        singleElement.Status = ProtocolStatus.INFO;
                                        break;
                                    case "warning":
                                        singleElement.Status = ProtocolStatus.Warning;
                                        break;
                                    case "error":
                                        singleElement.Status = ProtocolStatus.Error;
                                        break;

                                }


                            }
                            else
                            {
                                singleElement.Title = item["title"].ToString();

                                // Old-layout titles carry a numeric status on their second line.
                                // For example, "Disk full\n2" gives status value 2, and the title
                                // becomes "Disk full\n (Error)" below. A title without a newline
                                // throws on container[1].
                                string[] container = singleElement.Title.Split(new[] { "\n" }, StringSplitOptions.None);
                                singleElement.Status = (ProtocolStatus)int.Parse(container[1].Trim());
                                dateString = item["postdate"].ToString();
                                singleElement.PostedOn = DateTime.Parse(dateString.Substring(0, dateString.Length - 1), CultureInfo.InvariantCulture, DateTimeStyles.None);

                                // Replace changes every occurrence, so a later line that happens
                                // to start with one of these digits is relabelled too.
                                if (singleElement.Title.Contains("\n0")) { singleElement.Title = singleElement.Title.Replace("\n0", "\n (Info)"); }
                                if (singleElement.Title.Contains("\n1")) { singleElement.Title = singleElement.Title.Replace("\n1", "\n (Warning)"); }
                                if (singleElement.Title.Contains("\n2")) { singleElement.Title = singleElement.Title.Replace("\n2", "\n (Error)"); }

                            }

                            //Filter out old stuff
                            if (!(singleElement.PostedOn < DateTime.Now.AddDays(-1)))
                            {
                                protocolList.Add(singleElement);
                            }





                        }

                    }

                }
            }
            catch (Exception e)
            {
                log4.Error("Terra Nasbox getting log entries", e);
                throw new Exception(e.Message);
            }
            finally
            {
                try
                {
                    // If the failure happened before a response arrived, logResponse is null and
                    // the exception raised here is swallowed.
                    logResponse.Close();
                    logResponse = null;
                    request = null;
                }
                catch (Exception)
                {


                }

            }


            return protocolList;
        }

        /// <summary>
        /// Posts fun=about to the layout's version URL and scans the reply line by line. In the new
        /// layout, a line assigning TCode.General.Device holds a JSON array of key/value objects
        /// from which product_no, SV and UPTime are copied. In the old layout, the line after a
        /// Produktnr. or Firmware-Version label carries the value as markup text. Nothing here is
        /// caught, so errors go to getSystemSummary's catch.
        /// </summary>
        private Dictionary<string, string> getVersionInfo()
        {
            Dictionary<string, string> infoRes = new Dictionary<string, string>();

            HttpWebRequest request1 = null;

            string tmpHWString = string.Empty;

            request1 = (HttpWebRequest)WebRequest.Create(knownMethod.getVersionUrl(ip));
             
            request1.CookieContainer = loginCookie;
            request1.Method = "POST";


            // name value pairs of the post data
            string pd = HttpUtility.UrlEncode("fun") + "=" + HttpUtility.UrlEncode("about") + "&";

            // transform the data into an ASCII byte array
            byte[] dt = System.Text.Encoding.ASCII.GetBytes(pd);

            // set data in context to the webRequest

            request1.ContentType = "application/x-www-form-urlencoded";
            request1.ContentLength = dt.Length;


            // open request stream and pass it to the request
            Stream stream = request1.GetRequestStream();

            // write data to the passed request stream and close it
            stream.Write(dt, 0, dt.Length);
            stream.Close();

            var logResponse1 = (HttpWebResponse)request1.GetResponse();
            logResponse1 = (HttpWebResponse)request1.GetResponse();

            StreamReader sr = null;

            if (logResponse1 != null)
            {
                using (sr = new StreamReader(logResponse1.GetResponseStream()))
                {
                    tmpHWString = sr.ReadToEnd();
                }
            }
            log4.Debug("#2: got version json string: " + tmpHWString);

            using (StringReader reader = new StringReader(tmpHWString))
            {
                String line = string.Empty;

                while ((line = reader.ReadLine()) != null)
                {

                    if (knownMethod.Method == NasboxMethod.New) 
                    {

                        if (line.Contains("TCode.General.Device ="))
                        {
                            line = line.Replace("TCode.General.Device =", "");
                             // Only the first '[' and the last ']' are removed. For example, "
                             // [[{...}]];" becomes " [{...}];" and, after the ';' is dropped and
                             // the text trimmed, "[{...}]".
                             line = line.Remove(line.IndexOf("["), 1);
                             line = line.Remove(line.LastIndexOf("]"), 1);

                             line = line.Replace(";", "").Trim();
                            JArray gs = JArray.Parse(line);


                            Result tres = new Result("", 11, "");

                            foreach(JObject itemJ in gs)
                            {
                                string key = ((JValue)(itemJ)["key"]).Value.ToString();
                                string val= ((JValue)(itemJ)["value"]).Value.ToString();
                                if(key== "product_no")
                                {
                                    // Add throws if a key repeats, for example two product_no
                                    // items, ending the summary through its catch.
                                    infoRes.Add("productStr", val);
                                }
                                if (key == "SV")
                                {
                                    infoRes.Add("softwareversion", val);
                                }
                                if (key== "UPTime")
                                {
                                    infoRes.Add("uptime", val);
                                }
                            }
                        }

                    }
                    else
                    {

                        //product...
                        if (line.Contains("Produktnr."))
                        {
                            line = reader.ReadLine();

                            // Takes the text between the first '>' and the last '<' of the next
                            // line, so "<td>ABC 1</td>" gives "ABC 1". If the label is on the last
                            // line, ReadLine returns null and this throws.
                            infoRes.Add("productStr", line.Substring(line.IndexOf(">") + 1, (line.LastIndexOf("<") - (line.IndexOf(">") + 1))).Trim());
                        }

                        //Version...
                        if (line.Contains("Firmware-Version"))
                        {
                            line = reader.ReadLine();

                            // Keeps everything after the first '>', trimmed, so "<b>1.2.3" gives
                            // "1.2.3".
                            infoRes.Add("softwareversion", line.Substring(line.IndexOf(">") + 1).Trim());
                        }
                    }
                }
            }
            return infoRes;
        }

        /// <summary>
        /// Timer callback that logs in again from the stored fields, because its parameters are not
        /// used, then fetches the status page the same way getSystemSummary does. It adds one
        /// cpu_loading reading to avgUsage and increments cpuChecks. Every error is swallowed, so a
        /// failed tick simply adds no sample.
        /// </summary>
        public void CpuUsageElapsed(string ip, string password)
        {
            HttpWebRequest request = null;
            // The login result is discarded, but a failed login still appends its lines to the
            // shared report builder.
            doLoginV2(this.ip, this.password, new Result("", 0, ""));
            HttpWebResponse logResponse = null;
           


            try
            {

                request = (HttpWebRequest)WebRequest.Create(knownMethod.getBaseUrl(this.ip));
                request.CookieContainer = loginCookie;
                if (knownMethod.Method == NasboxMethod.New)
                {
                    //You need to prepare the post for V5, it needs to be a post always.
                    string postData = "fun=setstatus&action=update&params=[]";
                    var data = Encoding.UTF8.GetBytes(postData);

                    request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                    request.Method = "POST";
                    request.ContentLength = data.Length;
                    request.Timeout = 15000;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }

                logResponse = (HttpWebResponse)request.GetResponse();


                using (var streamReader = new StreamReader(logResponse.GetResponseStream()))
                {

                    var jsonString = streamReader.ReadToEnd();
                    JToken data = null;
                    try
                    {

                        if (knownMethod.Method == NasboxMethod.New)
                        {
                            data = JArray.Parse(jsonString)[1];
                        }
                        else
                        {
                            data = JObject.Parse(jsonString);
                        }
                    }
                    catch (JsonReaderException)
                    {
                        // A reply containing the logout redirect script is logged at debug level
                        // only. data then stays null, and the loops below throw into the silent
                        // catch.
                        if (jsonString.Contains("<script>location.href=\"/adm/logout.php\"</script>"))
                        {
                            log4.Debug("Could not parse logout.php script path " );
                        }
                        else
                        {
                            log4.Error("NasboxSystem json parse error");
                            log4.Error("Could not parse this RAW: " + jsonString);
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Error("NasboxSystem json parse error", e);
                        log4.Error("Could not parse this RAW: " + jsonString);
                    }

                    if (knownMethod.Method == NasboxMethod.New)
                    {
                        // The new layout is searched through all descendants for the first object
                        // whose key is cpu_loading; its value is converted with the percent sign
                        // removed.
                        foreach (JToken tok in ((JContainer)data).Descendants())
                        {
                            if (tok.Type == JTokenType.Object && tok["key"] != null && tok["key"].ToString() == "cpu_loading")
                            {
                                avgUsage += NumberTools.convert(tok["value"].ToString().Replace("%", ""));
                                cpuChecks++;
                                break;
                            }
                        }
                    }

                    // For the old layout the reading is a top-level cpu_loading property, parsed
                    // with the current culture.
                    foreach (JToken item in data.Children())
                    {
                        
                        if (item.Type == JTokenType.Property)
                        {
                            JProperty p = (JProperty)item;

                            if (p.Name == "cpu_loading")
                            {
                                avgUsage += double.Parse(((JValue)p.Value).Value.ToString());
                                cpuChecks++;
                                break;
                            }

                        }

                    }
                }



            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    request = null;
                    logResponse.Close();
                    logResponse = null;
                }
                catch (Exception)
                {


                }
            }

        }

        /// <summary>
        /// Probes the old layout first with a GET that must return a JSON object. If that throws
        /// for any reason, it probes the new layout with a POST that must return a JSON array.
        /// Method is set only after a reply parses; if both probes fail it keeps the value new
        /// NasboxMethodInfo() starts with, and the failure is logged at debug level.
        /// </summary>
        NasboxMethodInfo getNasboxMethodInfo(string ip)
        {
            NasboxMethodInfo mInfo = new NasboxMethodInfo();

            HttpWebRequest request = null;
            HttpWebResponse logResponse = null;
            try
            {
                try
                {
                    request = (HttpWebRequest)WebRequest.Create(string.Format(SYSTEM_INFO_URI, ip));
                    request.CookieContainer = loginCookie;
                    using (logResponse = (HttpWebResponse)request.GetResponse())
                    {

                        using (var streamReader = new StreamReader(logResponse.GetResponseStream()))
                        {
                            var jsonString = streamReader.ReadToEnd().Trim();

                            JObject arr1 = JObject.Parse(jsonString);


                        }
                    }
                    // Reached only when the GET reply parsed as a JSON object; anything else,
                    // including an HTML page, falls to the new-layout probe.
                    mInfo.Method = NasboxMethod.Old;
                }
                catch (Exception)
                {
                    try
                    {
                        request = null;
                        logResponse = null;
                        request = (HttpWebRequest)WebRequest.Create(string.Format(SYSTEM_INFO_V5, ip));
                        log4.Debug("Check on URL:" + string.Format(SYSTEM_INFO_V5, ip));

                        //You need to prepare the post for V5, it needs to be a post always.
                        string postData = "fun=setstatus&action=update&params=[]";
                        var data = Encoding.UTF8.GetBytes(postData);

                        request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";

                        request.Method = "POST";
                        request.CookieContainer = loginCookie;

                        request.ContentLength = data.Length;
                        request.Timeout = 15000;
                        using (var stream = request.GetRequestStream())
                        {
                            stream.Write(data, 0, data.Length);
                        }
                        log4.Debug("Bfore response, content length: " + request.ContentLength.ToString());
                        using (logResponse = (HttpWebResponse)request.GetResponse())
                        {
                            log4.Debug("after response");
                            using (var streamReader = new StreamReader(logResponse.GetResponseStream()))
                            {
                                var jsonString = streamReader.ReadToEnd().Trim();

                                log4.Debug("V5 try: " + jsonString);
                                JArray arr1 = (JArray)JArray.Parse(jsonString);

                            }
                        }
                        // Reached only when the POST reply parsed as a JSON array.
                        mInfo.Method = NasboxMethod.New;
                    }

                    
                     catch (Exception e)
                    {
                        log4.Debug("Nasbox V5 system detect failed", e);
                    }                   
                    finally
                    {
                       
                        try
                        {
                            // Both finally blocks try to close the response; errors from a null or
                            // already closed response are swallowed.
                            logResponse.Close();
                            logResponse = null;
                            request = null;
                        }
                        catch (Exception)
                        {


                        }
                    }
                }

            }

            finally
            {
                try
                {
                    logResponse.Close();
                    logResponse = null;
                    request = null;
                } catch (Exception)
                {

                }
            }


            return mInfo;
        }

        /// <summary>
        /// Posts fun=about to the old-layout page and returns the text between tags on the line
        /// after a Produktnr. label, or an empty string on any error. If the label appears more
        /// than once, the last match wins.
        /// </summary>
        private string getNasBoxInfo(string ip, string password)
        {
            string productStr = string.Empty;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://" + ip + "/adm/getmain.php");
                request.CookieContainer = loginCookie;
                request.Method = "POST";


                // name value pairs of the post data
                string pd = HttpUtility.UrlEncode("fun") + "=" + HttpUtility.UrlEncode("about") + "&";

                // transform the data into an ASCII byte array
                byte[] dt = System.Text.Encoding.ASCII.GetBytes(pd);

                // set data in context to the webRequest

                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = dt.Length;


                // open request stream and pass it to the request
                Stream stream = request.GetRequestStream();

                // write data to the passed request stream and close it
                stream.Write(dt, 0, dt.Length);
                stream.Close();

                var logResponse = (HttpWebResponse)request.GetResponse();
                logResponse = (HttpWebResponse)request.GetResponse();

                StreamReader sr = null;

                if (logResponse != null)
                {
                    using (sr = new StreamReader(logResponse.GetResponseStream()))
                    {


                        string line = string.Empty;

                        while ((line = sr.ReadLine()) != null)
                        {
                            //product...
                            if (line.Contains("Produktnr."))
                            {
                                line = sr.ReadLine();

                                productStr = line.Substring(line.IndexOf(">") + 1, (line.LastIndexOf("<") - (line.IndexOf(">") + 1))).Trim();
                            }
                        }
                    }
                }
            }

            catch (Exception)
            {

            }
            return productStr;
        }

        /// <summary>
        /// Posts the password URL-encoded under two field names, with a fixed admin user, and reads
        /// a JSON reply. Cookies set by the reply go into loginCookie, which every later request
        /// sends. A reply that does not parse as JSON, or any other exception, marks the result
        /// critical under unknownLoginErr.
        /// </summary>
        private Result doLoginV2(string ip, string password, Result result)
        {
            HttpWebRequest request = null;
            try
            {
                // The container is created once and then reused, so cookies from earlier logins
                // stay in it.
                if (loginCookie == null) loginCookie = new CookieContainer();

                request = (HttpWebRequest)WebRequest.Create("http://" + ip + "/adm/login.php");
                log4.Debug("req url is: http://" + ip + "/adm/login.php");
                var postData = "eplang=english&p_pass=" + HttpUtility.UrlEncode(password);
                postData += "&p_user=admin&username=admin&pwd=" + HttpUtility.UrlEncode(password);
                postData += "&action=login&option=com_extplorer";

               var  data = Encoding.UTF8.GetBytes(postData);

                // Redirects are followed with the same cookie container, so cookies set along the
                // way are kept.
                request.AllowAutoRedirect = true;

                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                request.UserAgent ="Mozilla/5.0 (Windows NT 6.3; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/46.0.2490.86 Safari/537.36";
               request.CookieContainer = loginCookie;
                request.ContentLength = data.Length;

               

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                var logResponse = (HttpWebResponse)request.GetResponse();
                if (logResponse == null) {
                    result.State = ResultState.Critical;
                    oldMessage.AppendLine("--Could not login to NasBox. No response came at login try!");
                    result.addValue("unknownLoginErr", new ResultValue(ResultState.Critical));
                }
                
                using (var streamReader = new StreamReader(logResponse.GetResponseStream()))
                {
                    var jsonString = streamReader.ReadToEnd().Trim();

                    foreach (JToken item in JObject.Parse(jsonString).Children())
                    {
                        if (item.Type == JTokenType.Property)
                        {
                            JProperty p = (JProperty)item;

                            if (p.Name.Equals("success"))
                            {



                                // A success value of "true" in any letter case ends the scan, so
                                // properties after it are not read; for example, {"success":true}
                                // leaves State untouched.
                                if (((JValue)p.Value).Value.ToString().ToLower() == "true")
                                    break;

                            }
                            else if (p.Name.Equals("errormsg"))
                            {
                                result.State = ResultState.Critical;
                                // The property's only child is its value, and that value's last
                                // property supplies the message. For example, errormsg
                                // {"code":1,"msg":"Login%20denied"} yields "Login denied". Each
                                // child adds one loginErr entry.
                                foreach (JToken item1 in ((JToken)p).Children())
                                {
                                    JProperty ps = (JProperty)item1.Last;

                                    oldMessage.AppendLine("Login failed: " + HttpUtility.UrlDecode(((JValue)ps.Value).Value.ToString()));
                                    var sval = new ResultValue(ResultState.Critical);

                                    sval.addValue("msg", HttpUtility.UrlDecode(((JValue)ps.Value).Value.ToString()));
                                    result.addValue("loginErr", sval);
                                }

                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("NasBoxFuncs login failed", e);
                result.State = ResultState.Critical;
                oldMessage.AppendLine("--Could not login to NasBox. No response came at login try!");
                result.addValue("unknownLoginErr", new ResultValue(ResultState.Critical));
            }


            return result;
        }

    }
}
