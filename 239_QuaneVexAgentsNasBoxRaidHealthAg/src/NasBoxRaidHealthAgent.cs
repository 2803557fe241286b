/*
 * Checks the health of a NAS box's RAID volumes, disks and SMART self-tests over its web admin
 * interface and reports everything in one Result. The agent's execute reads the parameters and
 * hands them to a single long-lived NasboxRaidFuncs instance. That instance pings the box, logs in
 * with a shared cookie container, reads the RAID list and then the disk list, optionally starts
 * and polls SMART tests, and always logs out at the end. Disk data from the bad-block step feeds
 * the SMART step. The SMART results, the running-job list and the once-per-day flag are kept in
 * fields between runs. A text summary is built alongside the structured values and becomes the
 * Result message.
 */
using System;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agent;
using System.Net;
using System.Text;
using System.Net.NetworkInformation;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System.Collections.Generic;
using log4net;
using System.Web;
using System.IO;
using QuaneVex.Agents.Helpers.SNMPDiscover;


namespace QuaneVex.Agents.NasBoxRaidHealthAgent
{
    /// <summary>
    /// Dataclass for raid drive in nas box
    /// </summary>
    public class RaidElement
    {
        /// <summary>
        /// Holds one RAID volume parsed from the raidlist JSON; PercentFree starts at 100 and is
        /// replaced only once a data_capacity property has been parsed.
        /// </summary>
        private string name = String.Empty;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private string state = String.Empty;
        public string State
        {
            get { return state; }
            set { state = value; }
        }

        /// <summary>
        /// Starts at 100 so that a volume is treated as fully free until a capacity has been
        /// computed for it.
        /// </summary>
        private double percentFree = 100;
        public double PercentFree
        {
            get { return percentFree; }
            set { percentFree = value; }
        }

        private string capacityUsedString = String.Empty;
        public string CapacityUsedString
        {
            get { return capacityUsedString; }
            set { capacityUsedString = value; }
        }
    }

    /// <summary>
    /// Dataclass for smartdata
    /// </summary>
    class SmartData
    {
        /// <summary>
        /// Holds the outcome of one disk's SMART self-test; Result is the raw smart_result text and
        /// LastCheck is the local time it was stored.
        /// </summary>
        private string result = String.Empty;
        public string Result
        {
          get { return result; }
          set { result = value; }
        }

        /// <summary>
        /// Stays at MinValue until a finished test result is recorded.
        /// </summary>
        private DateTime lastCheck = DateTime.MinValue;
        public DateTime LastCheck
        {
          get { return lastCheck; }
          set { lastCheck = value; }
        }

    }
    /// <summary>
    /// Identifies one disk from the disks JSON; TrayNo and Diskno are sent back to the box to start
    /// and poll that disk's SMART test.
    /// </summary>
    public class DiskData
    {
        private int trayNo;
        public int TrayNo
        {
            get { return trayNo; }
            set { trayNo = value; }
        }


        /// <summary>
        /// Kept as a string because it is checked for an "N" before the disk is used in any SMART
        /// request.
        /// </summary>
        private string diskno;
        public string Diskno
        {
            get { return diskno; }
            set { diskno = value; }
        }

        private int diskType;
        public int DiskType
        {
            get { return diskType; }
            set { diskType = value; }
        }


    }
    /// <summary>
    /// Runs the whole NAS check and keeps state across calls, so the owning agent reuses one
    /// instance for every run.
    /// </summary>
    public class NasboxRaidFuncs
    {
        /// <summary>
        /// The logger uses the agent type, so these messages appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NasBoxRaidHealthAgent));

        /// <summary>
        /// Tray numbers of disks whose short SMART test was started and whose result has not yet
        /// been collected; while it is non-empty, every run polls the disks again.
        /// </summary>
        private List<int> smartJobsRunning = new List<int>();
        /// <summary>
        /// Time of the last run that reached the end of the SMART section; it is compared by date
        /// to clear handledToday once a new day begins.
        /// </summary>
        private DateTime lastCheck = DateTime.MinValue;
        private string lastSmartCheck = String.Empty;
        /// <summary>
        /// Rebuilt at the start of each run and appended to by every step, including login; it ends
        /// up as result.Message.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Latest finished SMART result per tray number; an entry is replaced, never removed, so a
        /// disk keeps reporting its last result on every later run.
        /// </summary>
        private Dictionary<int, SmartData> smartChecks = new Dictionary<int, SmartData>();
        /// <summary>
        /// Created once in doLoginV2 and attached to every later request, so the session cookie
        /// from login carries over to the data requests and to logout.
        /// </summary>
        CookieContainer loginCookie;
        /// <summary>
        /// Set once SMART tests have been started after the configured time; it is cleared only at
        /// the end of a run whose previous run fell on an earlier date.
        /// </summary>
        bool handledToday = false;

        /// <summary>
        /// Main functions
        /// </summary>
        /// <param name="ip">ip of the nasbox</param>
        /// <param name="password">password for nas box</param>
        /// <param name="minFreeSpacePercent">Minimum free hard disk space in percent.</param>
        /// <param name="time">xx:xx (24 hours) e.g. 15:30 </param>
        /// <param name="result">resultvalue</param>
        public Result getNasBoxRaidInformation(string ip, string password, int minFreeSpacePercent, string time, Result result)
        {
            // Each run starts a new summary, so text from the previous run does not carry over.
            this.oldMessage = new StringBuilder();
            this.oldMessage.AppendLine("NasboxRaid Overview");
            this.oldMessage.AppendLine("------------------------------------");
            try
            {
                // The measurement values are created from the threshold in percent; each RAID
                // volume's free percentage is later stored under its name.
                result.MeasurementValues = new MeasurementValues((double)minFreeSpacePercent, MeasurementUnit.Percent);

                // The box is pinged up to twice: a failed status or an exception on the first try
                // leads to a second send, and only that reply's status is judged.
                Ping ping = new Ping();
                PingReply reply = null;
                bool hasError = false;
                try
                {
                    reply = ping.Send(IPAddress.Parse(ip));
                    if (reply.Status != IPStatus.Success)
                    {
                        hasError = true;
                    }
                }
                catch (Exception)
                {
                    hasError = true;
                }

                if (hasError)
                {
                    // If this second send throws, the outer catch marks the ping as failed.
                    reply = ping.Send(IPAddress.Parse(ip));
                }

                // When the status is not Success, an Error state is set and the status text is
                // recorded under pingFail, which makes the check skip every HTTP step.
                if (reply.Status != IPStatus.Success)
                {
                    result.State = ResultState.Error;
                    this.oldMessage.AppendLine("--NasBox could not be pinged, received status " + reply.Status.ToString());
                    ResultValue pingVal = new ResultValue(ResultState.Error);
                    pingVal.addValue("statusCode", reply.Status.ToString());
                    result.addValue("pingFail", pingVal);
                }
            }
            catch (Exception e)
            {
                log4.Error("NasBox Raid Funcs ping error", e);
                result.State = ResultState.Error;
                this.oldMessage.AppendLine("--NasBox could not be pinged!");
                result.addValue("pingFail", new ResultValue(ResultState.Error));
            }

            // The HTTP steps run only if the state is still Ok after the ping, so a failed ping
            // goes straight to logout.
            if (result.State == ResultState.Ok)
            {

                try
                {
                    // doLoginV2 leaves the result untouched on success and sets Error on failure;
                    // the Ok check below then decides whether any data is fetched.
                    result = doLoginV2(ip, password, result);
                    if (result.State == ResultState.Ok)
                    {
                        //get raid status
                        HttpWebRequest req = null;
                        try
                        {


                            // The raid list response is expected to be a JSON object whose first
                            // property holds an array of volume objects; any other shape throws
                            // and ends up in the raid catch below.
                            req = (HttpWebRequest)WebRequest.Create("http://" + ip + "/adm/getmain.php?fun=raid&action=getraidlist");
                            req.CookieContainer = loginCookie;
                            HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                            List<RaidElement> raidItems = new List<RaidElement>();
                            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                            {
                                string data = reader.ReadToEnd();
                                JToken rootNode = JObject.Parse(data);
                                // First of the root object is cast to a property, and its value is
                                // cast to an array; a different layout raises an invalid cast.
                                JArray arr = (JArray)((JProperty)rootNode.First).Value;
                                foreach (JObject item in arr)
                                {
                                    RaidElement raidEle = new RaidElement();
                                    IEnumerable<JToken> elements = item.Children();
                                    foreach (JToken elem in elements)
                                    {

                                        if (elem.Type == JTokenType.Property)
                                        {
                                            JProperty prop = (JProperty)elem;
                                            // The properties are matched by name in any order;
                                            // because the same object is updated, properties seen
                                            // after data_capacity still fill the element already
                                            // added to the list.
                                            if (prop.Name == "raid_id")
                                            {
                                                raidEle.Name = prop.Value.ToString();
                                            }
                                            if (prop.Name == "raid_status")
                                            {
                                                raidEle.State = prop.Value.ToString();
                                            }
                                            // A volume is added to raidItems only when it has a
                                            // data_capacity property, so volumes without one are
                                            // not checked at all.
                                            if (prop.Name == "data_capacity")
                                            {
                                                raidEle.CapacityUsedString = prop.Value.ToString();
                                                // The capacity text is split on "/" into used and
                                                // total parts, with "GB" removed from each; for
                                                // example, used 400 and total 1000 give 100 - 40 =
                                                // 60.0 percent free.
                                                string[] rawData = raidEle.CapacityUsedString.Split(new string[] { "/" }, StringSplitOptions.None);
                                                double usage = 0;
                                                double maxSpace = 1;
                                                try
                                                {
                                                    // NumberTools.convert is tried first and
                                                    // double.Parse second; if both fail, usage is set to
                                                    // maxSpace, so the volume is reported with 0 percent
                                                    // free.
                                                    usage = NumberTools.convert(rawData[0].Replace("GB", ""));
                                                    maxSpace = NumberTools.convert(rawData[1].Replace("GB", ""));
                                                }
                                                catch
                                                {
                                                    try
                                                    {
                                                        usage = double.Parse(rawData[0].Replace("GB", ""));
                                                        maxSpace = double.Parse(rawData[1].Replace("GB", ""));
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        log4.Debug("Could not parse capacities", e);
                                                        // Setting usage equal to maxSpace makes the free
                                                        // percentage exactly 0, which fails the space check
                                                        // for any positive threshold.
                                                        usage = maxSpace;
                                                        int c = 0;
                                                        foreach (String r in rawData)
                                                        {
                                                            log4.Debug("rawData[" + c + "]: >|" + r + "|<");
                                                            c++;
                                                        }

                                                    }
                                                }
                                                // The result is rounded to one decimal, for example
                                                // 100 - (333 / 1000 * 100) = 66.7.
                                                raidEle.PercentFree = 100 - (usage / maxSpace * 100);
                                                raidEle.PercentFree = Math.Round(raidEle.PercentFree, 1);
                                                // This value is written under the volume name as
                                                // known at this point; the loop below writes it
                                                // again once every property of the volume has been
                                                // read.
                                                result.MeasurementValues.setValue(raidEle.Name, raidEle.PercentFree);
                                                raidItems.Add(raidEle);

                                            }
                                        }
                                    }

                                }

                            }

                            // Each volume becomes one ResultValue, and succCnt counts the volumes
                            // that passed both the health check and the space check.
                            List<ResultValue> raidChecks = new List<ResultValue>();
                            int succCnt = 0;
                            foreach (RaidElement ele in raidItems)
                            {
                                result.MeasurementValues.setValue(ele.Name, ele.PercentFree);
                                ResultValue resultVal = new ResultValue(ResultState.Unknown);
                                oldMessage.AppendLine("--Disk: " + ele.Name);
                                resultVal.addValue("name", ele.Name);
                                bool hasCheckFail = false;
                                // Any raid_status other than the exact text "Healthy", including
                                // an empty one, counts as a health failure and sets the overall
                                // state to Error.
                                if (ele.State != "Healthy")
                                {
                                    resultVal.addValue("health", ResultState.Error);
                                    result.State = ResultState.Error;
                                    hasCheckFail = true;
                                    oldMessage.AppendLine("----ERROR: Raid Health is " + ele.State);
                                }
                                else
                                {
                                    oldMessage.AppendLine("----OK: Raid Health is " + ele.State);
                                    resultVal.addValue("health", ResultState.Ok);
                                }
                                resultVal.addValue("healthStr", ele.State);

                                //check for free space
                                if (ele.PercentFree < minFreeSpacePercent)
                                {
                                    hasCheckFail = true;
                                    result.State = ResultState.Error;
                                    resultVal.addValue("spaceState", ResultState.Error);
                                    oldMessage.AppendLine("----ERROR: Free Space is " + ele.PercentFree.ToString() + " % ( Usage: " + ele.CapacityUsedString + " )");
                                }
                                else
                                {
                                    resultVal.addValue("spaceState", ResultState.Ok);
                                    oldMessage.AppendLine("----OK: Free Space is " + ele.PercentFree.ToString() + " % ( Usage: " + ele.CapacityUsedString + " )");
                                }
                                resultVal.addValue("spaceStateStr", ele.PercentFree);
                                resultVal.addValue("spaceCap", ele.CapacityUsedString);

                                raidChecks.Add(resultVal);
                                if (!hasCheckFail)
                                {
                                    succCnt++;
                                }

                                oldMessage.AppendLine();

                            }

                            // The diskInfo overview is added only when at least one volume was
                            // parsed; it is Error unless every volume passed, and it lists every
                            // per-volume value under items.
                            if (raidChecks.Count > 0)
                            {
                                ResultValue raidOVVal = null;
                                if (succCnt != raidChecks.Count)
                                {
                                    result.State = ResultState.Error;
                                    raidOVVal = new ResultValue(ResultState.Error);
                                }
                                else
                                {
                                    raidOVVal = new ResultValue(ResultState.Ok);
                                }
                                raidOVVal.addValue("succCnt", succCnt);
                                raidChecks.ForEach(delegate(ResultValue item)
                                {
                                    raidOVVal.addValue("items", item);
                                });

                                result.addValue("diskInfo", raidOVVal);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure while reading or parsing the raid list sets Error and
                            // records unknownRaidErr, but the bad-block and SMART steps still run.
                            log4.Error("NasboxFuncs get raid status", e);
                            result.State = ResultState.Error;
                            result.addValue("unknownRaidErr", new ResultValue(ResultState.Error));
                            this.oldMessage.AppendLine("--ERROR: Could not read RAID status!");
                        }

                        //bad blocks
                        List<DiskData> disks = new List<DiskData>();
                        try
                        {
                            this.oldMessage.AppendLine();
                            this.oldMessage.AppendLine("Bad Block Overview");
                            this.oldMessage.AppendLine("---------------------------------------");

                            // The disk list uses the same layout as the raid list: its first root
                            // property holds an array of disk objects.
                            req = (HttpWebRequest)WebRequest.Create("http://" + ip + "/adm/getmain.php?fun=disks&update=1");
                            req.CookieContainer = loginCookie;
                            HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                            StringBuilder errors = new StringBuilder();
                            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                            {
                                string data = reader.ReadToEnd();
                                log4.Debug("DISK JSON: " + data);
                                JToken rootNode = JObject.Parse(data);
                                JArray arr = (JArray)((JProperty)rootNode.First).Value;
                                // i is the 1-based position of the disk in the array, and it is
                                // the number reported for bad blocks.
                                int i = 0;
                                bool hasBadBlock = false;
                                foreach (JObject item in arr)
                                {
                                    i++;
                                    DiskData dInfo = new DiskData();


                                    IEnumerable<JToken> elements = item.Children();
                                    foreach (JToken elem in elements)
                                    {

                                        if (elem.Type == JTokenType.Property)
                                        {
                                            JProperty prop = (JProperty)elem;
                                            if (prop.Name == "trayno")
                                            {
                                                dInfo.TrayNo = Int32.Parse(prop.Value.ToString());
                                            }
                                            if (prop.Name == "diskno")
                                            {
                                                dInfo.Diskno = prop.Value.ToString();
                                            }
                                            if (prop.Name == "disk_type")
                                            {
                                                dInfo.DiskType = Int32.Parse(prop.Value.ToString());
                                                // A disk is added to the SMART list when its
                                                // disk_type is read; the same object is added, so
                                                // trayno and diskno fill it even if they come later
                                                // in the JSON.
                                                disks.Add(dInfo);
                                            }
                                            if (prop.Name == "badblock")
                                            {
                                                string str = prop.Value.ToString();
                                                // A badblock value containing "N" is skipped; any
                                                // other value must parse as an integer, or the whole
                                                // bad-block step fails into the catch below.
                                                if (!str.Contains("N"))
                                                {
                                                    int blocks = int.Parse(str);
                                                    // Each disk with one or more bad blocks sets Error
                                                    // and adds its own badBlockDisks value with its
                                                    // position and block count.
                                                    if (blocks > 0)
                                                    {
                                                        hasBadBlock = true;
                                                        result.State = ResultState.Error;
                                                        errors.AppendLine("--Disk nr. " + i + " has bad blocks on it ( " + blocks + "). Please exchange the hard disk to remain system reliability");
                                                        ResultValue bdInfo = new ResultValue(ResultState.Error);
                                                        bdInfo.addValue("id", i);
                                                        bdInfo.addValue("blocks", blocks);
                                                        result.addValue("badBlockDisks", bdInfo);
                                                    }
                                                }
                                            }

                                        }
                                    }



                                }

                                // noBadBlock is reported only when every disk was read without a
                                // positive count; otherwise the collected error lines are added to
                                // the summary.
                                if (!hasBadBlock)
                                {
                                    result.addValue("noBadBlock", new ResultValue(ResultState.Ok));
                                    this.oldMessage.AppendLine("--OK: Currently no disk errors found!");
                                }
                                else
                                {
                                    this.oldMessage.AppendLine(errors.ToString());

                                }
                            }

                        }
                        catch (Exception e)
                        {
                            // This catch records unknownBlockErr and the summary line but does not
                            // change result.State itself.
                            log4.Error("NasboxFuncs get disk status", e);
                            result.addValue("unknownBlockErr", new ResultValue(ResultState.Error));
                            this.oldMessage.AppendLine("--ERROR: Could not read bad block information!");
                        }

                        //smart health monitor
                        try
                        {
                            // With no configured time, no test is started and running jobs are not
                            // polled; the overview below still lists the results kept from earlier
                            // runs.
                            if (time != String.Empty)
                            {

                                // A time-only string such as "15:30" parses to that time on the
                                // current date, so the tests can start on any run after 15:30 each
                                // day.
                                DateTime configTime = DateTime.Parse(time);
                                if (DateTime.Now > configTime)
                                {
                                    // handledToday ensures tests are started at most once until it
                                    // is cleared; the clearing happens only at the end of a run,
                                    // after this check.
                                    if (!handledToday)
                                    {
                                        handledToday = true;
                                        this.lastSmartCheck = String.Empty;
                                        foreach (DiskData disk in disks)
                                        {

                                            // Disks whose Diskno contains "N" are skipped both
                                            // here and when polling.
                                            if (!disk.Diskno.Contains("N"))
                                            {
                                                req = (HttpWebRequest)WebRequest.Create("http://" + ip + "/adm/setmain.php?fun=setsmart");
                                                string smartdev = "ata";
                                                if (disk.DiskType == 0) { smartdev = "ata"; }
                                                else { smartdev = "ata"; }

                                                // Each request asks the box to start a short test
                                                // for one disk, identified by its diskno and tray
                                                // number.
                                                string postData = "smart_status=1&diskno=" + disk.Diskno + "&trayno=" + disk.TrayNo + "&smartdev=" + smartdev + "&stype=short";

                                                byte[] data = Encoding.UTF8.GetBytes(postData);

                                                req.ContentType = "application/x-www-form-urlencoded";
                                                req.Method = "POST";
                                                req.CookieContainer = loginCookie;
                                                req.ContentLength = data.Length;

                                                using (Stream stream = req.GetRequestStream())
                                                    stream.Write(data, 0, data.Length);


                                                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                                                string responseString;
                                                try
                                                {
                                                    using (StreamReader reader = new StreamReader(req.GetResponse().GetResponseStream()))
                                                    {                                                        
                                                        responseString = reader.ReadToEnd().Trim();
                                                        // The tray number is recorded as running only once
                                                        // the response has been read; if reading fails, the
                                                        // disk is not polled.
                                                        this.smartJobsRunning.Add(disk.TrayNo);
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                }
                                           }

                                        }



                                    }

                                }

                                // Polling goes on at every run while any started test has not
                                // returned a result; each disk in the current list is queried, not
                                // only the trays still running.
                                if (this.smartJobsRunning.Count > 0)
                                {
                                    foreach (DiskData disk in disks)
                                    {
                                        if (!disk.Diskno.Contains("N"))
                                        {
                                            req = (HttpWebRequest)WebRequest.Create("http://" + ip + "/adm/getmain.php?fun=smart&diskno=" + disk.Diskno + "&trayno=" + disk.TrayNo + "&262");
                                            req.CookieContainer = loginCookie;
                                            HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                                            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                                            {
                                                string data = reader.ReadToEnd();
                                                IEnumerable<JToken> root = ((JToken)JObject.Parse(data)).Children();
                                                foreach (JToken elem in root)
                                                {

                                                    if (elem.Type == JTokenType.Property)
                                                    {
                                                        JProperty prop = (JProperty)elem;
                                                        if (prop.Name == "smart_result")
                                                        {
                                                            string dataStr = prop.Value.ToString();
                                                            // A smart_result containing "%" or "N/A" is treated
                                                            // as not finished, so nothing is stored and the tray
                                                            // stays in the running list.
                                                            if (!dataStr.Contains("%") && !dataStr.Contains("N/A"))
                                                            {
                                                                // A finished result removes the tray from the
                                                                // running list and replaces any earlier result for
                                                                // that tray, with the current time as its check
                                                                // time.
                                                                this.smartJobsRunning.Remove(disk.TrayNo);
                                                                SmartData smn = new SmartData();
                                                                smn.Result = dataStr;
                                                                smn.LastCheck = DateTime.Now;

                                                                log4.Debug("add smart check with result " + dataStr);
                                                                log4.Debug("---date:" + smn.LastCheck.ToString());
                                                                if (this.smartChecks.ContainsKey(disk.TrayNo))
                                                                {
                                                                    this.smartChecks[disk.TrayNo] = smn;
                                                                }
                                                                else
                                                                {
                                                                    this.smartChecks.Add(disk.TrayNo, smn);
                                                                }
                                                            }


                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            this.oldMessage.AppendLine();
                            this.oldMessage.AppendLine("SMART Test Overview");
                            this.oldMessage.AppendLine("---------------------------------------");

                            // The report lists every stored result, including ones from earlier
                            // days, each keyed by tray number.
                            log4.Debug("smart check COunt: " + this.smartChecks.Count);
                            List<ResultValue> smartChecks = new List<ResultValue>();
                            int cntFails = 0;
                            foreach (KeyValuePair<int, SmartData> item in this.smartChecks)
                            {
                                ResultValue checkRes = null;
                                oldMessage.AppendLine("--Disk: " + item.Key);
                                oldMessage.AppendLine("-----Last check is from " + item.Value.LastCheck.ToString());
                                // A result that contains either of the two accepted words counts
                                // as passed and is counted in cntFails; any other text sets the
                                // overall state to Error.
                                if (item.Value.Result.Contains("Erfolgreich") || item.Value.Result.Contains("Healthy"))
                                {
                                    cntFails++;
                                    checkRes = new ResultValue(ResultState.Ok);
                                    oldMessage.AppendLine("-----OK: Smart Check was successfull");
                                }
                                else
                                {
                                    result.State = ResultState.Error;
                                    checkRes = new ResultValue(ResultState.Error);
                                    oldMessage.AppendLine("-----ERROR: Smart Check was" + item.Value.Result);
                                }

                                checkRes.addValue("resultStr", item.Value.Result);
                                checkRes.addValue("disk", item.Key);
                                checkRes.addValue("lastCheck", item.Value.LastCheck.ToString());
                                smartChecks.Add(checkRes);


                            }

                            // smChecks is added only when at least one result is stored; it is
                            // Error unless every stored result passed, and succCnt carries the
                            // passed count.
                            if (smartChecks.Count > 0)
                            {
                                ResultValue smartOVVal = null;
                                if (cntFails != smartChecks.Count)
                                {
                                    result.State = ResultState.Error;
                                    smartOVVal = new ResultValue(ResultState.Error);
                                }
                                else
                                {
                                    smartOVVal = new ResultValue(ResultState.Ok);
                                }
                                smartOVVal.addValue("succCnt", cntFails);
                                smartChecks.ForEach(delegate(ResultValue item)
                                {
                                    smartOVVal.addValue("items", item);
                                });



                                result.addValue("smChecks", smartOVVal);
                            }

                            // The flag is cleared only when an earlier run took place on an
                            // earlier date. Because this happens after the start check, a day's
                            // first run only clears the flag, and the tests start on a later run
                            // that is past the configured time.
                            if (this.lastCheck != DateTime.MinValue)
                            {
                                if (this.lastCheck.Date < DateTime.Now.Date)
                                {
                                    this.handledToday = false;
                                    log4.Debug("day changed , reset handledMessage for NasBoxCheck");
                                }
                            }
                            // The time is updated only when the SMART section completes; a bad
                            // time string throws before this point.
                            this.lastCheck = DateTime.Now;
                        }
                        catch (Exception e)
                        {
                            // A SMART failure is only logged; the state and the values collected
                            // so far stay as they are.
                            log4.Error("NasboxFuncs no smart test", e);
                            
                        }


                    }
                }
                catch (Exception e)
                {
                    // This catch covers failures outside the three inner try blocks, such as an
                    // exception thrown from login itself.
                    log4.Error("NasboxRaid unknown", e);
                    this.oldMessage.AppendLine("An unknown error has occured during the execution of our Nasbox Raid check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
            }
            // Logout runs after every run, including after a failed ping or login, and any error
            // it raises is ignored.
            this.doLogout(ip);

            // The summary text replaces any message already set on the result.
            result.Message = this.oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Do login
        /// </summary>
        /// <param name="ip">ip of nas box</param>
        /// <param name="password">password of nasbox</param>
        /// <param name="result">result value. Will be filled automatically in case of an error. If no error appeared the content will not be changed</param>
        private Result doLoginV2(string ip, string password, Result result)
        {

            // Posts the admin login form and reads the JSON reply: a success property of "true"
            // returns the result unchanged; an errormsg property sets Error and records each
            // message; a reply with neither also leaves the result unchanged.
            HttpWebRequest req = null;

            try
            {
                // The container is created only once and kept, so cookies from earlier runs stay
                // in it and are sent again with this login.
                if (this.loginCookie == null)
                {
                    this.loginCookie = new CookieContainer();
                }
                req = (HttpWebRequest)WebRequest.Create("http://" + ip + "/adm/login.php");
                // The password is URL-encoded and sent in two form fields, with the user name
                // fixed as admin in two fields as well.
                String postData = "eplang=english&p_pass=" + HttpUtility.UrlEncode(password) + "&p_user=admin&username=admin&pwd=" + HttpUtility.UrlEncode(password) + "&action=login&option=com_extplorer";

                byte[] data = Encoding.UTF8.GetBytes(postData);

                req.ContentType = "application/x-www-form-urlencoded";
                req.Method = "POST";
                req.CookieContainer = this.loginCookie;
                req.ContentLength = data.Length;

                using (Stream stream = req.GetRequestStream())
                    stream.Write(data, 0, data.Length);


                HttpWebResponse response = (HttpWebResponse)req.GetResponse();

                if (response == null)
                {
                    result.State = ResultState.Error;
                    this.oldMessage.AppendLine("--Could not login to NasBox. No response came at login try!");
                    result.addValue("unknownLoginErr", new ResultValue(ResultState.Error));
                }

                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string data2 = reader.ReadToEnd().Trim();
                    // The trimmed reply must parse as a JSON object; text that is not JSON throws
                    // and is handled as a login failure in the catch.
                    IEnumerable<JToken> root = ((JToken)JObject.Parse(data2)).Children();
                    foreach (JToken elem in root)
                    {

                        if (elem.Type == JTokenType.Property)
                        {
                            JProperty prop = (JProperty)elem;
                            if (prop.Name.Equals("success"))
                            {
                                if (prop.Value.ToString().ToLower() == "true")
                                {
                                    // On success the method returns as soon as this property is
                                    // seen; any property after it is not read.
                                    return result; //logged in
                                }
                            }
                            else if (prop.Name.Equals("errormsg"))
                            {
                                result.State = ResultState.Error;

                                // Login Failed Errormessage
                                foreach (JToken errchild in elem.Children())
                                {
                                    JProperty errProp = (JProperty)errchild.Last;
                                    this.oldMessage.AppendLine("Login failed: " + HttpUtility.UrlDecode(errProp.Value.ToString()));
                                    ResultValue loginErr = new ResultValue(ResultState.Error);
                                    loginErr.addValue("msg", HttpUtility.UrlDecode(errProp.Value.ToString()));
                                    result.addValue("loginErr", loginErr);
                                }
                            }



                        }
                    }
                }




            }
            catch (Exception e)
            {
                log4.Error("NasBoxFuncs login failed", e);

                // Any exception, such as a refused connection or a reply that is not JSON, is
                // reported as unknownLoginErr with an Error state.
                result.State = ResultState.Error;
                this.oldMessage.AppendLine("--Could not login to NasBox. No response came at login try!");
                result.addValue("unknownLoginErr", new ResultValue(ResultState.Error));
            }

            return result;
        }

        /// <summary>
        /// Sends a GET to the logout page with the session cookies; the response is only disposed
        /// and any exception is swallowed, so logout never affects the result.
        /// </summary>
        private void doLogout(string ip)
        {
            HttpWebRequest req = null;
            try
            {
                req = (HttpWebRequest)WebRequest.Create("http://" + ip + "/adm/logout.php");
                req.Method = "GET";
                req.CookieContainer = loginCookie;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                }
            }
            catch (Exception e)
            {
            }
        }
    }


    /// <summary>
    /// NasBoxRaidHealthAgent agent
    /// </summary>
    [DataTypes.Agents.Agent("NasBoxRaidHealthAgent", "64AFB018-7D47-46ac-84BE-959CF84FD99A", true, Author = "Sam Sample", Version = "1.0", CreateDate = "12.07.2012", Category = "Network")]
    public class NasBoxRaidHealthAgent : GenericAgent
    {
        /// <summary>
        /// The single funcs instance keeps the SMART state and the login cookies from one execute
        /// call to the next.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NasBoxRaidHealthAgent));
        private NasboxRaidFuncs funcs = new NasboxRaidFuncs();

        /// <summary>
        /// execute method with all parameter
        /// </summary>
        /// <returns>result of the agent</returns>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // The result is created before the parameters are checked so that every path,
            // including a missing configuration, returns one.
            Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, this.Guid);

            // Without both ip and password, the agent returns NoConfiguration at once and adds no
            // summary value.
            if (this.no_arguments())
            {
                result.State = ResultState.NoConfiguration;
                return result;
            }

            try
            {

                string ip = this.Parameter["ip"];
                string password = this.Parameter["password"];
                // The threshold defaults to 10 percent; a value that is set but cannot be parsed
                // turns into 0 through TryParse, so the space check then fails only if usage
                // exceeds capacity.
                int minPercentFree = 10;
                if (!isParameterEmpty("minPercentFree"))
                {
                   Int32.TryParse(Parameter["minPercentFree"], out minPercentFree);
                }
                string smartTime = String.Empty;
                // timeSmart is optional; leaving it empty turns off the start and the polling of
                // SMART tests.
                if (!isParameterEmpty("timeSmart"))
                {
                    smartTime = Parameter["timeSmart"];
                }


                result = funcs.getNasBoxRaidInformation(ip, password, minPercentFree, smartTime, result);
            }
            catch (Exception e)
            {
                // An exception here sets the message and an unknownInitErr value but does not set
                // result.State.
                log4.Error("Nasbox Raid Agent execute", e);

                ResultValue unknownInitErr = new ResultValue(ResultState.Error);
                result.addValue("unknownInitErr", unknownInitErr);
                result.Message = "Unknown error occured during the initialisation of our Nasbox check";
            }
            // The summary value always carries the final overall state, whichever step set it.
            ResultValue sumVal = new ResultValue(result.State);
             result.addValue("summary", sumVal);
            return result;
        }

        /// <summary>
        /// Used by execute to decide whether the agent is configured; ip and password are required,
        /// while minPercentFree and timeSmart are optional.
        /// </summary>
        public Boolean no_arguments()
        {
            return this.isParameterEmpty("password") || this.isParameterEmpty("ip");
        }


        /// <summary>
        /// Returns a configuration for each NAS box found by the SNMP discovery
        /// </summary>
        /// <returns>List of possible configurations</returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            // Each SNMP discovery entry whose data contains "RACKNAS" yields one configuration
            // whose ip setting is the entry's key; if discovery throws, the list built so far is
            // returned.
            List<AgentConfiguration> result = new List<AgentConfiguration>();
            try
            {



                Dictionary<string, DiscoverInfo> discData = SNMPDiscover.getDiscoverResults();
                foreach (KeyValuePair<string, DiscoverInfo> item in discData)
                {
                    if (item.Value.Data.Contains("RACKNAS"))
                    {
                        AgentConfiguration agent = new AgentConfiguration(this.AgentType, "Terra Nas Raid (" + item.Key + ")", 30);
                        agent.addSetting("ip", item.Key);
                        result.Add(agent);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Nasbox Raid isInstallable", e);
            }

            return result;
        }
    }
}
