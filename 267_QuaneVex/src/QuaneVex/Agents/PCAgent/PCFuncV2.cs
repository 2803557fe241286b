/*
 * Scores a Windows PC's health by running up to eleven checks: antivirus, firewall, CPU
 * temperature, drive space, drive health, drive events, SMART, hack alert, Windows Update, battery
 * and bluescreens. Each check turns a helper's readings into 0 to 15 points. getPCHealth runs the
 * checks in a fixed order on one shared Result, sums their points in totalPCPoints and divides by
 * checksDone, and marks the PC in error when that average exceeds the critical value. Checks
 * record when a problem was first seen in a date map that is loaded from and saved to a SensorDB
 * store per agent, so the score for a lasting problem rises from run to run. Each check writes a
 * summary line into oldMessage and details into oldCheckMessage, and getPCHealth joins both into
 * the result message before adding optional system information gathered by
 * displayAdditionalInformation.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.AntivirusCheckAgent;
using QuaneVex.Agents.BatteryHealthAgent;
using QuaneVex.Agents.BlueScreenDetectAgent;
using QuaneVex.Agents.CPUAgent;
using QuaneVex.Agents.CPUTempAgent;
using QuaneVex.Agents.DriveSpaceAgent;
using QuaneVex.Agents.HackAlertAgent;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.HDD;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.Helpers.Windows.SecurityCenter;
using QuaneVex.Agents.SMARTAgent;
using QuaneVex.Agents.VdsDiskHealthAgent;
using QuaneVex.Agents.WindowsUpdateAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Timers;
using static QuaneVex.Agents.Helpers.Windows.NativeMethods;

namespace QuaneVex.Agents.PCAgent
{
    /// <summary>
    /// Instances keep state between calls to getPCHealth: the days-in-error map, the Windows Update
    /// first-start flag, the cached VM verdict, the network timer and its per-interface byte
    /// counters. One instance has to be reused across runs for these values to carry over. A new
    /// instance starts again with an empty map, a first-start Windows Update read and no network
    /// figures on its first run.
    /// </summary>
    public class PCFuncV2
    {
        /// <summary>
        /// Running sum of the points of every counted check during a run. After all checks have
        /// run, getPCHealth replaces it with the average (sum divided by checksDone), clamped to 0
        /// to 15 and rounded to one decimal.
        /// </summary>
        private double totalPCPoints;
        /// <summary>
        /// Incremented once by each check that takes part in the average. Checks switched off with
        /// priority -1, or skipped because of antivirus management, patch management or a missing
        /// battery, are not counted. On a VM the CPU temperature check still counts with 0 points,
        /// while the SMART check does not count.
        /// </summary>
        private int checksDone;
        /// <summary>
        /// Copied from the isPro argument on each run. When set, checks also write raw readings
        /// into the measurement values next to their point scores: sensor temperatures, free space
        /// per volume, SSD life and battery life.
        /// </summary>
        private bool isProVersion;

        #region vm

        /// <summary>
        /// Tri-state cache for isVMTest. It is null until the first WMI probe, and after that the
        /// verdict is reused for the lifetime of the instance. This includes false after a probe
        /// that failed, so WMI is queried at most once per instance.
        /// </summary>
        private bool? isVM = null;

        #endregion vm

        //file paths

        #region files

        private string BAT_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3\\battStatus.xml");
        /// <summary>
        /// Summary text with one line per check showing its points, followed by the total.
        /// getPCHealth creates a new builder at the start of every run and copies the text into
        /// result.Message at the end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Detail text collected from each check's local builder. getPCHealth places it under a
        /// "Test Overview" heading after the total line, so the details always follow the summary.
        /// </summary>
        private StringBuilder oldCheckMessage = new StringBuilder();
        /// <summary>
        /// Store for the state that persists between runs: the days-in-error map, the cached SMART
        /// results and the last Windows Update result. It is reassigned from the getPCHealth
        /// argument on every run, and each method that reads or writes it first checks for null and
        /// then skips the store entirely.
        /// </summary>
        private SensorDB db;

        #endregion files

        // agents

        #region agents

        private CPUFuncs cpuInfo = new CPUFuncs();
        /// <summary>
        /// Measurement helpers created once per instance. The checks call them, convert the
        /// returned Result to JSON and read fields from its "data" object. Any change in a helper's
        /// JSON field names therefore breaks the parsing in the matching check.
        /// </summary>
        private CPUTempFunctions cpuTemp = new CPUTempFunctions();
        private DriveSpaceFunctions driveSpace = new DriveSpaceFunctions();
        private HackAlertFunctions hackAlert = new HackAlertFunctions();
        private DriveHealthFunctions driveHealth = new DriveHealthFunctions();
        private SmartHealthFuncs smartHealth = new SmartHealthFuncs();
        private WindowsUpdateFuncs wuHealth = new WindowsUpdateFuncs();
        private BatteryHealthFuncs batHealth = new BatteryHealthFuncs();
        private BlueScreenDetectFuncs blueHealth = new BlueScreenDetectFuncs();

        #endregion agents

        // iternal flags etc

        #region internal

        private Dictionary<string, DateTime> savedData = new Dictionary<string, DateTime>();
        /// <summary>
        /// Only the first testWindowsUpdate call after construction replays the last saved Windows
        /// Update result instead of searching. The flag is cleared on that call whether or not
        /// saved data exists, so every later call runs a real search.
        /// </summary>
        private bool firstStart = true;
        /// <summary>
        /// Lower-case fragments matched with Contains against the lower-cased account name of each
        /// login event. Any account whose name includes one of them is dropped, so the trailing
        /// backslash in the last entry matters for what it matches.
        /// </summary>
        private List<string> ignoreUsers = new List<string>() { "window manager\\dwm", "anonymous logon", "anonymous-anmeldung", "font driver host\\" };
        /// <summary>
        /// Filled by EnumCallback while page files are enumerated, keyed by file name.
        /// displayAdditionalInformation clears it before each enumeration so that entries from an
        /// earlier run are not reported again.
        /// </summary>
        private Dictionary<string, ENUM_PAGE_FILE_INFORMATION> pageFiles = new Dictionary<string, ENUM_PAGE_FILE_INFORMATION>();
        /// <summary>
        /// Signalled by waitForPageFiles about ten seconds after the page file enumeration starts.
        /// displayAdditionalInformation waits on it for at most ten seconds before reading
        /// pageFiles.
        /// </summary>
        public ManualResetEvent resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Megabytes added up by NetworkTimer_Elapsed since the last readout. The value -1 means
        /// that no traffic difference has been added yet. displayAdditionalInformation reports both
        /// values only when neither is -1, and then resets both to -1.
        /// </summary>
        private double usageMBReceived = -1;
        private double usageMBSend = -1;
        /// <summary>
        /// Scratch copies of one interface's previous byte counters. NetworkTimer_Elapsed reloads
        /// them from lastNetworkBytes for each interface before computing the traffic difference.
        /// </summary>
        private long bytesReceived;
        private long bytesSend;

        /// <summary>
        /// Logger shared by all instances. It is created with the PCAgent type, so its entries
        /// appear under that logger name rather than under this class.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PCAgent));

        #endregion internal

        #region Hardware

        /// <summary>
        /// Each prio argument sets how strictly one check scores. The value -1 switches the check
        /// off, 1 is the strictest setting, and 0.5 and 0.25 are progressively more lenient; 2 is
        /// used only by the CPU temperature check. criticalValue is the point level above which a
        /// single check or the final average counts as an error. The same Result object is threaded
        /// through every check, and the checks only ever raise its State to ERROR, never lower it.
        /// </summary>
        public Result getPCHealth(int interval, bool isPro, ProSettings proSetts, double prioAV, double prioCpuTemp, double prioHackAlert, double prioDriveSpace, double prioDriveHealth, double prioSmart, double prioWU, double prioBlue, double prioBatt, double prioDriveEvnts, double prioFirewall, double criticalValue, bool displayAddionalInfos, string agentID, SensorDB db, Result result)
        {
            // Both message builders are replaced on every run, so text from the previous run
            // cannot appear in this one. The per-check detail builder is filled during the checks
            // and attached after the total.
            oldMessage = new StringBuilder();
            oldCheckMessage = new StringBuilder();
            oldMessage.AppendLine("PC Health Summary");
            oldMessage.AppendLine("------------------------------------");
            // Resets the score and the check counter. Without this, a second run on the same
            // instance would average in the points from the first run.
            totalPCPoints = 0;
            checksDone = 0;
            this.db = db;            

            isProVersion = isPro;
            // Parses the ignored-drive setting into single entries. testDriveSpaceUsage compares
            // these entries with the first character of each drive name, and testDriveHealth does
            // not use them.
            List<string> ignoredDrives = OCCRemoteListParser.parseRemoteList(proSetts.IgnoredDrives);
            

            try
            {
                ResultValue pcInfo;
                if (this.db != null)
                {
                    try
                    {
                        // The days-in-error map is stored per agent under "PCDataSafe" plus
                        // agentID. If the entry is missing or empty, the map from the previous run
                        // on this instance stays in place, and it is empty on a new instance. Read
                        // or parse errors are swallowed, so the checks then start counting days
                        // afresh.
                        string json = this.db.readFromDB("PCDataSafe" + agentID);
                        if (!string.IsNullOrEmpty(json))
                        {
                            savedData = JsonConvert.DeserializeObject<Dictionary<string, DateTime>>(json);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // MeasurementValues must exist before the checks run, because every check calls
                // setValue on it. It uses the same point threshold as the checks and a percent
                // unit.
                result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(criticalValue, MeasurementUnit.PERCENT);

                // The check order determines the order of lines in both message builders. The
                // antivirus, firewall, drive health and Windows Update checks read and update the
                // shared savedData map, each under its own key.
                result = testAntiVirus(prioAV, criticalValue, result);
                result = testFirewall(prioFirewall, criticalValue, result);
                // The CPU temperature check may sleep 20 seconds before a retry, and the SMART
                // check may sleep 15 seconds. A Windows Update search can also take long, so a
                // full run can last well beyond a minute.
                result = testCPUTemperature(prioCpuTemp, criticalValue, proSetts.MaxCPUTemp, result);
                result = testDriveSpaceUsage(prioDriveSpace, criticalValue, proSetts.SpaceThreshold, ignoredDrives, result);
                result = testDriveHealth(prioDriveHealth, criticalValue, interval, result);
                result = testDriveEvents(prioDriveEvnts, criticalValue, result);
                result = testSMARTHealth(prioSmart, criticalValue, result);
                result = testHackAlert(prioHackAlert, criticalValue, interval, result);
                log4.Debug("--windows update");
                result = testWindowsUpdate(prioWU, criticalValue, result);
                log4.Debug("--battery");
                result = testBatteryHealth(prioBatt, criticalValue, result);
                log4.Debug("--bluescreen");
                result = testBluescreenHealth(prioBlue, criticalValue, result);

                // The average is taken only when at least one check was counted; otherwise the
                // total stays 0 and the PC is reported NORMAL. Example: antivirus 15, firewall 0
                // and CPU temperature 3 with three counted checks give 18 / 3 = 6.0.
                if (checksDone > 0)
                {
                    totalPCPoints = totalPCPoints / checksDone;
                    totalPCPoints = normalizePoints(totalPCPoints);
                }

                oldMessage.AppendLine("---------------");

                pcInfo = null;
                // The comparison is strictly greater than. A total exactly equal to criticalValue
                // is still reported as NORMAL with an INFO line.
                if (totalPCPoints > criticalValue)
                {
                    pcInfo = new ResultValue(ResultState.ERROR);
                    result.State = ResultState.ERROR;
                    oldMessage.AppendLine("--ERROR: Total Points: " + totalPCPoints.ToString());
                }
                else
                {
                    oldMessage.AppendLine("--INFO: Total Points: " + totalPCPoints.ToString());
                    pcInfo = new ResultValue(ResultState.NORMAL);
                }
                pcInfo.addValue("totalPoints", totalPCPoints);

                // The pro settings use sentinel values for "not set": -1 for the temperature,
                // "-1|B" for the space threshold and "-1" for ignored drives. Only values that are
                // actually set are echoed in pcInfo.
                if (proSetts.MaxCPUTemp != -1)
                {
                    pcInfo.addValue("proTemp", proSetts.MaxCPUTemp);
                }
                if (proSetts.SpaceThreshold != "-1|B")
                {
                    pcInfo.addValue("proSpace", proSetts.SpaceThreshold);
                }
                if (proSetts.IgnoredDrives != "-1")
                {
                    // The stored list separates entries with "|,|", which is shown here as a plain
                    // comma. Example: "C|,|D" becomes "C,D".
                    pcInfo.addValue("proDrives", proSetts.IgnoredDrives.Replace("|,|", ","));
                }

                result.addValue("pcInfo", pcInfo);

                oldMessage.AppendLine();
                oldMessage.AppendLine("Test Overview");
                oldMessage.AppendLine("-------------------------------------------");
                oldMessage.AppendLine();
                // The detail block of all checks is appended after the totals, followed by the
                // optional additional information.
                oldMessage.AppendLine(oldCheckMessage.ToString());

                log4.Debug("--additional infos");
                // Only the heading of the login list is written here. displayAdditionalInformation
                // appends the current session lines and then the login lines beneath it.
                if (displayAddionalInfos)
                {
                    oldMessage.AppendLine();
                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Top 5 Last Logged on Users");

                    oldMessage.AppendLine("-------------------------------------------");

                    result = displayAdditionalInformation(interval, result);
                }
                log4.Debug("--additional infos finished");

                try
                {
                    // The date map is written back only after every check has run, so problem
                    // start dates recorded in this run are available in the next one. An exception
                    // that reaches the outer catch skips this save, and a failed save is
                    // swallowed.
                    if (this.db != null)
                    {
                        string json = JsonConvert.SerializeObject(savedData, Formatting.Indented);
                        this.db.saveInDB("PCDataSafe" + agentID, json);
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception e)
            {
                // Only exceptions that a check does not catch itself end up here. The result is
                // forced to ERROR, and the message keeps the summary lines written before the
                // failure plus an error line, but no total or detail block.
                log4.Debug("PC Health, executing tests", e);
                result.State = ResultState.ERROR;
                oldMessage.AppendLine("--ERROR: An unknown error occured during the execution of our PC Health check!");
                result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
            }

            // The message is assigned after the try/catch, so it is set on both the normal path
            // and the error path.
            result.Message = oldMessage.ToString();


            return result;
        }

        /// <summary>
        /// Scores the active antivirus product. It gives 0 points when the product is up to date
        /// and its scan engine is active, points that grow with the days since the problem was
        /// first seen otherwise, and 15 points when there is no product or no data. When foundMAV
        /// is true, the check only writes an info note and is not counted in the average.
        /// </summary>
        private Result testAntiVirus(double prioAV, double comparePoints, Result result)
        {
            if (foundMAV())
            {
                oldCheckMessage.AppendLine("-Antivirus Health");
                oldCheckMessage.AppendLine("------------------------------------------------------");
                oldCheckMessage.AppendLine("--INFO: check disabled due to MAV (Avira) usage on this system");
                oldCheckMessage.AppendLine();
                result.addValue("noAVDueMAV", new ResultValue(ResultState.NORMAL));
            }
            else
            {
                // A priority of -1 switches the check off entirely: no text, no points and no
                // increment of checksDone.
                if (prioAV != -1)
                {
                    double points = 0;
                    checksDone += 1;
                    ResultValue pcPointsTable = null;

                    StringBuilder builder = new StringBuilder();
                    try
                    {
                        // Reflection lets the same code run against either form of the
                        // SecurityCenter API. One form is a GetAllAVsFromWMIList method returning
                        // a list. The other is a GetAllAVsFromWMI method returning a dictionary,
                        // whose values are copied into a list. Both are invoked statically with
                        // the argument 1.
                        Type t = typeof(QuaneVex.Agents.AntivirusCheckAgent.SecurityCenter);

                        List<AntiVirusObject> allAVs2 = new List<AntiVirusObject>();

                        if (t.GetMethod("GetAllAVsFromWMIList") != null)
                        {
                            log4.Debug("Using new method call with returning list...");
                            allAVs2 = (List<AntiVirusObject>)t.GetMethod("GetAllAVsFromWMIList", BindingFlags.Static | BindingFlags.Public).Invoke(null, new object[] { 1 });
                            log4.Debug(string.Format("allAVs has {0} entries", allAVs2.Count));
                        }
                        else
                        {
                            MethodInfo ok = t.GetMethod("GetAllAVsFromWMI", BindingFlags.Static | BindingFlags.Public);
                            log4.Debug("Using old method call with returning dictionary...");
                            Dictionary<string, AntiVirusObject> allAVsDict = (Dictionary<string, AntiVirusObject>)ok.Invoke(null, new object[] { 1 });
                            log4.Debug(string.Format("allAVsDict has {0} entries", allAVsDict.Count));
                            foreach (KeyValuePair<string, AntiVirusObject> pair in allAVsDict)
                            {
                                allAVs2.Add(pair.Value);
                            }
                            log4.Debug(string.Format("allAVsDict transformed to list, has {0} entries", allAVs2.Count));
                        }

                        if (allAVs2.Count == 0)
                        {
                            log4.Debug("Something went wrong, didn't find any AVs");
                        }
                        // find first active and alive AV
                        List<AntiVirusObject> activeList = new List<AntiVirusObject>();
                        // Active-and-alive products go into activeList and the rest go into
                        // inactiveList, which is appended after them. This ordering lets the
                        // search below meet an active product before any inactive one. If
                        // IsActiveAndAlive throws partway through, the lists keep only the items
                        // sorted before the error.
                        List<AntiVirusObject> inactiveList = new List<AntiVirusObject>();

                        AntiVirusObject activeProduct = null;
                        try
                        {
                            foreach (AntiVirusObject item in allAVs2)
                            {
                                if (item.IsActiveAndAlive())
                                {
                                    
                                    activeList.Add(item);
                                }
                                else
                                {
                                    inactiveList.Add(item);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            activeProduct = null;
                            log4.Debug("PC Health, no av found, checkforAVStatus", e);
                        }
                        activeList.AddRange(inactiveList);

                        // The loop picks the first active-and-alive product. If none is found, the
                        // first entry of the combined list is used instead, which is then an
                        // inactive product. With an empty list the check has no product at all.
                        bool found = false;
                        foreach (AntiVirusObject item in activeList)
                        {
                            log4.Debug(string.Format("AV-Object: {0}, rawstate: {1}, UpToDate: {2}, Active: {3}", item.Name, item.ProductState, item.ProductUpToDate, item.ScanEngineActive));
                            if (item.IsActiveAndAlive())
                            {
                                log4.Debug("Found an active and alive AV, leaving...");
                                activeProduct = item;
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            log4.Debug("Didn't find a positive AV while iterating, so we take the first in the list");
                            if (activeList.Count > 0)
                            {
                                try
                                {
                                    activeProduct = activeList[0];
                                }
                                catch
                                {
                                    log4.Debug("Rare case: No AV in security center found (ex case)! ");
                                    activeProduct = null;
                                }
                              
                            }
                            else
                            {
                                log4.Debug("Rare case: No AV in security center found! ");
                                activeProduct = null;
                            }
                        }

                        // Having no product at all scores the maximum of 15 points immediately and
                        // adds the avNoProd marker. No days-in-error tracking applies in this
                        // case.
                        if (activeProduct == null)
                        {
                            points = 15;
                            result.State = ResultState.ERROR;
                            result.addValue("avNoProd", new ResultValue(ResultState.ERROR));
                            pcPointsTable = new ResultValue(ResultState.ERROR);
                            builder.AppendLine("---ERROR: No AntiVirus product found!");
                        }
                        else
                        {
                            ResultValue avData = null;
                            // The product is a problem when it is either out of date or its scan
                            // engine is inactive. Both conditions share one problem date under the
                            // "antivirus" key.
                            if (!activeProduct.ProductUpToDate || !activeProduct.ScanEngineActive)
                            {
                                // savedData["antivirus"] holds the time the problem was first
                                // seen, or DateTime.MinValue while the product is healthy. The
                                // first failing run stores the current time, so daysInError starts
                                // at 0 and the score starts at 1, since any base to the power of 0
                                // is 1.
                                DateTime newDate = DateTime.Now;
                                if (savedData.ContainsKey("antivirus"))
                                {
                                    newDate = DateTime.Parse(savedData["antivirus"].ToString());
                                    if (newDate == DateTime.MinValue)
                                    {
                                        newDate = DateTime.Now;
                                        savedData["antivirus"] = newDate;
                                    }
                                }
                                else
                                {
                                    savedData.Add("antivirus", newDate);
                                }
                                // The days are rounded to one decimal before they are used as the
                                // exponent. Example: 36 hours gives 1.5 days.
                                double daysInError = Math.Round((DateTime.Now - newDate).TotalDays, 1);

                                // The exponential growth depends on the priority. With priority 1
                                // (base 2.4662), 1 day gives 2.5 points, 2 days give 6.1 and 3
                                // days give 15.0. With priority 0.5 (base 1.2134), 15 points are
                                // reached after about 14 days. Any other priority uses base 1.09
                                // and reaches 15 after about 31.4 days. normalizePoints later caps
                                // the score at 15.
                                if (prioAV == 1)
                                {
                                    points = 1d * Math.Pow(2.4662d, daysInError);
                                }
                                else if (prioAV == 0.5)
                                {
                                    points = 1d * Math.Pow(1.2134d, daysInError);
                                }
                                else
                                {
                                    points = 1d * Math.Pow(1.09d, daysInError);
                                }
                                // The threshold decides both the overall ERROR state and whether
                                // the text says ERROR or INFO. Below the threshold the table entry
                                // is WARNING, which these checks use together with OK or INFO
                                // text.
                                if (points > comparePoints)
                                {
                                    result.State = ResultState.ERROR;
                                    pcPointsTable = new ResultValue(ResultState.ERROR);
                                    avData = new ResultValue(ResultState.ERROR);
                                }
                                else
                                {
                                    pcPointsTable = new ResultValue(ResultState.WARNING);
                                    avData = new ResultValue(ResultState.NORMAL);
                                }
                                // dateInError reports when the problem was first seen, not the
                                // current time. It lets the receiver show the same start date on
                                // every run until the product recovers.
                                avData.addValue("product", activeProduct.Name);
                                avData.addValue("dateInError", newDate);
                                if (!activeProduct.ProductUpToDate)
                                {
                                    if (points > comparePoints)
                                    {
                                        builder.AppendLine("--ERROR: Product " + activeProduct.Name + " is not up to date!");
                                        avData.addValue("patternState", ResultState.ERROR);
                                    }
                                    else
                                    {
                                        builder.AppendLine("--INFO: Product " + activeProduct.Name + " is not up to date!");
                                        avData.addValue("patternState", ResultState.NORMAL);
                                    }
                                    avData.addValue("avOutofDate", 1);
                                }
                                else
                                {
                                    // In the failing branch, the part that is still fine is tagged
                                    // WARNING. The fully healthy branch below tags both
                                    // patternState and scanState NORMAL.
                                    builder.AppendLine("--OK: Product " + activeProduct.Name + " is up to date!");
                                    avData.addValue("avUpToDate", 1);
                                    avData.addValue("patternState", ResultState.WARNING);
                                }
                                if (!activeProduct.ScanEngineActive)
                                {
                                    if (points > comparePoints)
                                    {
                                        builder.AppendLine("--ERROR: Scan Engine is not active!");
                                        avData.addValue("scanState", ResultState.ERROR);
                                    }
                                    else
                                    {
                                        builder.AppendLine("--INFO: Scan Engine is not active!");
                                        avData.addValue("scanState", ResultState.NORMAL);
                                    }
                                    avData.addValue("avScanERR", 1);
                                }
                                else
                                {
                                    builder.AppendLine("--OK:Scan Engine is active!");
                                    avData.addValue("avScanOK", 1);
                                    avData.addValue("scanState", ResultState.WARNING);
                                }
                                builder.AppendLine("--INFO: Problem protocolled since " + daysInError.ToString() + " days.");
                            }
                            else
                            {
                                // In the healthy case the product scores 0 points and gets a
                                // WARNING table entry, the state these checks pair with OK text.
                                pcPointsTable = new ResultValue(ResultState.WARNING);
                                points = 0;
                                avData = new ResultValue(ResultState.WARNING);
                                avData.addValue("product", activeProduct.Name);
                                avData.addValue("avOK", 1);
                                avData.addValue("avScanOK", 1);
                                avData.addValue("patternState", ResultState.NORMAL);
                                avData.addValue("scanState", ResultState.NORMAL);
                                builder.AppendLine("--OK: Product " + activeProduct.Name + " is up to date!");
                                builder.AppendLine("--OK: Scan Engine is active!");
                                // Resetting the entry to MinValue makes the next failure start
                                // counting from zero days instead of from an old problem date.
                                if (savedData.ContainsKey("antivirus"))
                                {
                                    savedData["antivirus"] = DateTime.MinValue;
                                }
                                else
                                {
                                    savedData.Add("antivirus", DateTime.MinValue);
                                }
                            }
                            result.addValue("avData", avData);
                        }
                        // Clamps the score to 0 to 15 and rounds it to one decimal, so exponential
                        // values above 15 are reported as 15.
                        points = normalizePoints(points);
                    }
                    catch (Exception e)
                    {
                        // Any exception while gathering or scoring the data counts as missing
                        // data. It gives 15 points and the avNoData marker, replacing any partial
                        // score.
                        log4.Error("PCAgent, in test antivirus", e);
                        result.State = ResultState.ERROR;
                        builder.AppendLine("--ERROR: AntiVirus information not available");
                        points = 15;
                        result.addValue("avNoData", new ResultValue(ResultState.ERROR));

                        pcPointsTable = new ResultValue(ResultState.ERROR);
                    }
                    // Common tail of every counted check: a summary line, the detail block, a
                    // measurement value and a pcPointsTable entry that carries the points and the
                    // check name.
                    oldMessage.AppendLine("-Antivirus Health, " + points.ToString() + " Points");
                    oldCheckMessage.AppendLine("-Antivirus Health, " + points.ToString() + " Points");
                    oldCheckMessage.AppendLine("------------------------------------------------------");
                    oldCheckMessage.AppendLine(builder.ToString());
                    result.MeasurementValues.setValue("Antivirus Health", points);

                    // resultOfCheck records the clamped points. Adding them to totalPCPoints is
                    // what makes this check take part in the average.
                    pcPointsTable.addValue("resultOfCheck", points);
                    totalPCPoints += points;

                    result.addValue("avOverview", pcPointsTable);
                    pcPointsTable.addValue("checkName", "AntiVirus");
                    result.addValue("pcPointsTable", pcPointsTable);
                }
            }

            return result;
        }

        /// <summary>
        /// Scores the firewall in the same way as the antivirus check, with days in error kept
        /// under the "firewall" key. The product comes from the security center when one is
        /// registered there; otherwise the Windows Firewall policy is queried through COM.
        /// </summary>
        private Result testFirewall(double prioFW, double comparePoints, Result result)
        {
            // A priority of -1 switches the check off entirely, so it is not counted.
            if (prioFW != -1)
            {
                double points = 0;
                checksDone += 1;
                ResultValue pcPointsTable = null;

                StringBuilder builder = new StringBuilder();
                try
                {
                    // The security center version decides whether firewall products can be listed
                    // there. If not, the COM policy object is used instead.
                    bool isCalledThroughWMI = QuaneVex.Agents.Helpers.Windows.SecurityCenter.SecurityCenter.isFWProductAvailable(QuaneVex.Agents.Helpers.Windows.SecurityCenter.SecurityCenter.getSecurityCenterVersion());
                    FirewallObject activeProduct = null;
                    if (!isCalledThroughWMI)
                    {
                        try
                        {
                            // The firewall counts as enabled when at least one of the domain,
                            // private and public profiles has it switched on. Example: domain off,
                            // private on and public off counts as enabled and scores 0 points.
                            Type policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                            NetFwTypeLib.INetFwPolicy2 fwPolicy2 = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(policyType);
                            bool isFirewallEnabled = false;
                            if (fwPolicy2[NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN]
                                || fwPolicy2[NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE]
                                    || fwPolicy2[NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC])
                            {
                                isFirewallEnabled = true;
                            }

                            activeProduct = new FirewallObject();
                            activeProduct.Name = "Windows Firewall";
                            activeProduct.Enabled = isFirewallEnabled;
                            activeProduct.ProductVersion = string.Empty;
                        }
                        catch (Exception)
                        {
                            points = 15;
                            result.addValue("fwNoProd", new ResultValue(ResultState.ERROR));
                            pcPointsTable = new ResultValue(ResultState.ERROR);
                            builder.AppendLine("---ERROR: No Firewall product found!");
                        }
                    }
                    else
                    {
                        // Only the first registered firewall product is scored, even when the
                        // security center lists several.
                        activeProduct = QuaneVex.Agents.Helpers.Windows.SecurityCenter.SecurityCenter.Instance.FirewallProducts[0];
                    }

                    ResultValue fwData = null;
                    // A disabled firewall starts or continues the days-in-error count. The points
                    // grow exactly as in the antivirus check: with priority 1, two days give 6.1
                    // points.
                    if (!activeProduct.Enabled)
                    {
                        DateTime newDate = DateTime.Now;
                        if (savedData.ContainsKey("firewall"))
                        {
                            newDate = DateTime.Parse(savedData["firewall"].ToString());
                            if (newDate == DateTime.MinValue)
                            {
                                newDate = DateTime.Now;
                                savedData["firewall"] = newDate;
                            }
                        }
                        else
                        {
                            savedData.Add("firewall", newDate);
                        }
                        // Rounded to one decimal. The first failing run stores the current time,
                        // so it scores 1 point.
                        double daysInError = Math.Round((DateTime.Now - newDate).TotalDays, 1);

                        // Priority 1 reaches 15 points after about 3 days, priority 0.5 after
                        // about 14 days, and any other priority after about 31.4 days.
                        if (prioFW == 1)
                        {
                            points = 1d * Math.Pow(2.4662d, daysInError);
                        }
                        else if (prioFW == 0.5)
                        {
                            points = 1d * Math.Pow(1.2134d, daysInError);
                        }
                        else
                        {
                            points = 1d * Math.Pow(1.09d, daysInError);
                        }
                        // Above the threshold the result turns to ERROR and the text says ERROR.
                        // At or below it the text is INFO and the table entry is WARNING.
                        if (points > comparePoints)
                        {
                            result.State = ResultState.ERROR;
                            pcPointsTable = new ResultValue(ResultState.ERROR);
                            fwData = new ResultValue(ResultState.ERROR);
                            builder.AppendLine("--ERROR: Product " + activeProduct.Name + " is not active!");
                        }
                        else
                        {
                            pcPointsTable = new ResultValue(ResultState.WARNING);
                            fwData = new ResultValue(ResultState.NORMAL);
                            builder.AppendLine("--INFO: Product " + activeProduct.Name + " is not active!");
                        }
                        fwData.addValue("product", activeProduct.Name);
                        if (!string.IsNullOrEmpty(activeProduct.ProductVersion))
                        {
                            fwData.addValue("productVers", activeProduct.ProductVersion);
                        }
                        fwData.addValue("dateInError", newDate);
                        fwData.addValue("fwDisabled", 1);
                        builder.AppendLine("--INFO: Problem protocolled since " + daysInError.ToString() + " days.");
                    }
                    else
                    {
                        pcPointsTable = new ResultValue(ResultState.WARNING);
                        points = 0;
                        fwData = new ResultValue(ResultState.WARNING);
                        fwData.addValue("product", activeProduct.Name);
                        if (!string.IsNullOrEmpty(activeProduct.ProductVersion))
                        {
                            fwData.addValue("productVers", activeProduct.Name);
                        }
                        fwData.addValue("fwEnabled", 1);
                        builder.AppendLine("--OK: Product " + activeProduct.Name + " is enabled!");
                        // Enabled again: the entry is reset to MinValue so the next outage starts
                        // again at zero days and 1 point.
                        if (savedData.ContainsKey("firewall"))
                        {
                            savedData["firewall"] = DateTime.MinValue;
                        }
                        else
                        {
                            savedData.Add("firewall", DateTime.MinValue);
                        }
                    }
                    result.addValue("fwData", fwData);
                    points = normalizePoints(points);
                }
                catch (Exception e)
                {
                    log4.Error("PCAgent, in test firewall", e);
                    result.State = ResultState.ERROR;
                    builder.AppendLine("--ERROR: Firewall information not available");
                    points = 15;
                    result.addValue("fwNoData", new ResultValue(ResultState.ERROR));

                    pcPointsTable = new ResultValue(ResultState.ERROR);
                }
                oldMessage.AppendLine("-Firewall Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("-Firewall Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("------------------------------------------------------");
                oldCheckMessage.AppendLine(builder.ToString());
                result.MeasurementValues.setValue("Firewall Health", points);

                pcPointsTable.addValue("resultOfCheck", points);
                totalPCPoints += points;

                result.addValue("fwOverview", pcPointsTable);
                pcPointsTable.addValue("checkName", "Firewall");
                result.addValue("pcPointsTable", pcPointsTable);
            }

            return result;
        }

        /// <summary>
        /// Scores CPU temperature sensors. Each sensor gets points on a straight line between a
        /// warning temperature (0 points) and an error temperature (15 points), and the check
        /// reports the hottest sensor's score. On a VM the check is skipped, but it is still
        /// counted with 0 points because checksDone is already incremented.
        /// </summary>
        private Result testCPUTemperature(double prioTemp, double comparePoints, int proMaxTemp, Result result)
        {
            // Default warning and error temperatures in °C, used when the priority is not one of
            // the listed values and no pro maximum is set.
            int stdWarnTemp = 50;
            int stdErrorTemp = 80;
            if (prioTemp != -1)
            {
                checksDone += 1;
                double points = 0;
                ResultValue pcPointsTable = null;

                StringBuilder builder = new StringBuilder();
                Dictionary<string, SingleResult> pointsCPUDict = new Dictionary<string, SingleResult>();
                // On a VM only a detail note is written. The common tail further down still adds a
                // 0-point summary line and table entry.
                if (isVMTest())
                {
                    prioTemp = -1;
                    result.addValue("cpuIsVM", new ResultValue(ResultState.NORMAL));
                    pcPointsTable = new ResultValue(ResultState.NORMAL);
                    oldCheckMessage.AppendLine("-CPU Temp Health, 0 Points");
                    oldCheckMessage.AppendLine("------------------------------------------------------");
                    oldCheckMessage.AppendLine("--Information: VM detected, no CPU temperature check done. ");
                    oldCheckMessage.AppendLine();
                }
                else
                {
                    try
                    {
                        // The helper receives a fresh Result, so its state and data do not mix
                        // with the shared result. The argument 67 is passed through unchanged.
                        Result pcHealth = new Result("", 0, "");
                        // The sensors are read from the JSON path data.cpuTemps[0].items. If that
                        // path is missing, one retry follows after a 20-second pause, and a second
                        // failure leaves temperatureObj null.
                        pcHealth = cpuTemp.getCPUTemperatureStatus(67, pcHealth);
                        JToken temperatureObj = null;
                        try
                        {
                            temperatureObj = pcHealth.toJson()["data"]["cpuTemps"][0]["items"];
                        }
                        catch (Exception)
                        {
                            // This sleep blocks the whole health run for 20 seconds before the
                            // second reading.
                            Thread.Sleep(20 * 1000);
                            pcHealth = cpuTemp.getCPUTemperatureStatus(67, pcHealth);
                            try
                            {
                                temperatureObj = pcHealth.toJson()["data"]["cpuTemps"][0]["items"];
                            }
                            catch (Exception)
                            {
                                log4.Debug("Could not read temperatureObj, set to null");
                                log4.Debug("RAW CPU TEMP RESULT: " + pcHealth.ToString());
                                temperatureObj = null;
                            }

                        }
                        // An INIT state means the helper has only started searching for sensors.
                        // This scores 0 points with an info note and is not an error.
                        if (pcHealth.State == ResultState.INIT)
                        {
                            builder.AppendLine("--INFO: Initialized CPU Temperature monitoring (searching for temp sensors)");
                            points = 0;
                            result.addValue("cpuTempInit", new ResultValue(ResultState.NORMAL));
                            pcPointsTable = new ResultValue(ResultState.NORMAL);
                        }
                        else if (temperatureObj == null)
                        {
                            // No readable sensors scores the maximum of 15 points and turns the
                            // result to ERROR.
                            builder.AppendLine("No temperatures available");
                            points = 15;
                            result.addValue("cpuNoTemps", new ResultValue(ResultState.ERROR));
                            pcPointsTable = new ResultValue(ResultState.ERROR);
                            result.State = ResultState.ERROR;
                        }
                        else
                        {
                            // The items array holds objects with "name" and "value", one per
                            // sensor.
                            JArray item = (JArray)temperatureObj;
                            double maxStepwise = 0.80272d; // just for initalization ;)

                            // Warning and error temperatures by priority: 1 gives 45/60 °C, 0.5
                            // gives 50/80, 0.25 gives 75/90 and 2 gives 85/105. Any other value
                            // keeps the 50/80 defaults.
                            if (prioTemp == 1)
                            {
                                stdWarnTemp = 45;
                                stdErrorTemp = 60;
                            }
                            if (prioTemp == 0.5)
                            {
                                stdWarnTemp = 50;
                                stdErrorTemp = 80;
                            }
                            if (prioTemp == 0.25)
                            {
                                stdWarnTemp = 75;
                                stdErrorTemp = 90;
                            }
                            if (prioTemp == 2)
                            {
                                stdWarnTemp = 85;
                                stdErrorTemp = 105;
                            }

                            // A pro maximum overrides the priority: the error point is the maximum
                            // and the warning point is 30 °C below it. Example: a maximum of 90
                            // gives 60 to 90 °C.
                            if (proMaxTemp != -1)
                            {
                                stdWarnTemp = proMaxTemp - 30;
                                stdErrorTemp = proMaxTemp;
                            }

                            // Example with 50/80 °C: a sensor at 65 °C scores 15 × (65 − 50) / 30
                            // = 7.5 points. At 45 °C the score is negative and is clamped to 0,
                            // and at 85 °C it is 17.5 and is clamped to 15.
                            maxStepwise = getCubicGrowthRate(stdWarnTemp, stdErrorTemp);
                            foreach (JObject temp in item)
                            {
                                JValue tempName = (JValue)temp["name"];
                                JValue tempVal = (JValue)temp["value"];

                                // Sensors whose name contains "distance to tjmax" are not scored
                                // and get no table entry.
                                if (tempName.Value.ToString().ToLower().Contains("distance to tjmax"))
                                {
                                    continue;
                                }

                                // A value that does not parse as a double throws into the catch
                                // below, which marks CPU temperature as unavailable for the whole
                                // check.
                                double currentTemp = double.Parse(tempVal.Value.ToString());
                                double localPoints = getCubicPoints(currentTemp, maxStepwise, stdWarnTemp);

                                localPoints = normalizePoints(localPoints);

                                ResultValue thisPoints = null;
                                SingleResult newPoints = new SingleResult();
                                if (localPoints > comparePoints)
                                {
                                    newPoints.State = ResultState.ERROR;
                                    thisPoints = new ResultValue(ResultState.ERROR);
                                    result.State = ResultState.ERROR;
                                    builder.AppendLine("--ERROR: " + tempName.Value + " Temp is " + tempVal.Value + "C ( " + localPoints.ToString() + " points )");
                                }
                                else
                                {
                                    newPoints.State = ResultState.WARNING;
                                    thisPoints = new ResultValue(ResultState.WARNING);
                                    builder.AppendLine("--OK: " + tempName.Value + " Temp is " + tempVal.Value + "C ( " + localPoints.ToString() + " points )");
                                }
                                newPoints.Points = localPoints;

                                // A second sensor with the same name is stored under the name plus
                                // "--D". A third sensor with that name would make Add throw,
                                // ending in the catch below.
                                if (pointsCPUDict.ContainsKey(tempName.Value.ToString()))
                                {
                                    pointsCPUDict.Add(tempName.Value.ToString() + "--D", newPoints);
                                }
                                else
                                {
                                    pointsCPUDict.Add(tempName.Value.ToString(), newPoints);
                                }

                                thisPoints.addValue("cpuName", tempName.Value);
                                thisPoints.addValue("cpuTempVal", tempVal.Value);
                                thisPoints.addValue("localPoints", localPoints.ToString());
                                result.addValue("cpuTempTable", thisPoints);

                                if (isProVersion)
                                {
                                    log4.Debug("CPU: " + tempName.Value.ToString() + " , : Temp: " + tempVal.Value.ToString());
                                    result.MeasurementValues.setValue(tempName.Value.ToString() + " Temp in C", double.Parse(tempVal.Value.ToString()));
                                }

                                // The check's points are those of the hottest sensor, not an
                                // average. Example: sensors scoring 2.0 and 7.5 give 7.5.
                                if (localPoints > points)
                                {
                                    points = localPoints;
                                }
                            }

                            // The overall table entry is compared against the threshold once more
                            // with the maximum, after all per-sensor lines have been written.
                            if (points > comparePoints)
                            {
                                result.State = ResultState.ERROR;
                                pcPointsTable = new ResultValue(ResultState.ERROR);
                            }
                            else
                            {
                                pcPointsTable = new ResultValue(ResultState.WARNING);
                            }
                            // Each sensor's points and state are added to the table entry under
                            // "singlePoints", in the order the sensors were read.
                            foreach (KeyValuePair<string, SingleResult> singleVal in pointsCPUDict)
                            {
                                ResultValue single = new ResultValue(singleVal.Value.State);
                                single.addValue("points", singleVal.Value.Points);
                                pcPointsTable.addValue("singlePoints", single);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A read or parse failure marks the result ERROR and adds cpuNoTempData.
                        // The points keep the value reached before the failure.
                        log4.Error("PC Agent  - in CPU Temp check", e);
                        builder.AppendLine("--ERROR: CPU Temperature seems to be not available (error finding temperatures)!");
                        pcPointsTable = new ResultValue(ResultState.ERROR);
                        result.addValue("cpuNoTempData", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }
                pcPointsTable.addValue("resultOfCheck", points);

                oldMessage.AppendLine("-CPU Temp Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("-CPU Temp Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("------------------------------------------------------");
                oldCheckMessage.AppendLine(builder.ToString());
                result.MeasurementValues.setValue("CPU Temp Health", points);
                totalPCPoints += points;

                result.addValue("cpuTempOverview", pcPointsTable);
                pcPointsTable.addValue("checkName", "CPU Temp");
                result.addValue("pcPointsTable", pcPointsTable);
            }
            return result;
        }

        /// <summary>
        /// Scores used space per volume on a straight line between a warning and an error
        /// percentage, and reports the fullest volume's score. USB volumes, volumes in the ignored
        /// list and a few recovery and sync volumes are skipped. A pro threshold replaces the scale
        /// with the helper's own verdict.
        /// </summary>
        private Result testDriveSpaceUsage(double prioDriveSpace, double compareValue, string proTresh, List<string> ignoredDrives, Result result)
        {
            if (prioDriveSpace != -1)
            {
                checksDone += 1;
                double points = 0;
                ResultValue pcPointsTable = null;

                StringBuilder builder = new StringBuilder();
                Dictionary<string, SingleResult> pointsDriveDict = new Dictionary<string, SingleResult>();
                try
                {
                    // Default used-space percentages for 0 and 15 points, kept when the priority
                    // is not one of the listed values.
                    int thresHoldWarn = 70;
                    int thresHoldErr = 90;
                    double maxStepwise = 0.80272d; // just for initalization ;)

                    // Priority 1 scores from 65 to 80 % used, 0.5 from 70 to 90 % and 0.25 from 89
                    // to 98 %.
                    if (prioDriveSpace == 1)
                    {
                        thresHoldWarn = 65;
                        thresHoldErr = 80;
                    }
                    if (prioDriveSpace == 0.5)
                    {
                        thresHoldWarn = 70;
                        thresHoldErr = 90;
                    }
                    if (prioDriveSpace == 0.25)
                    {
                        thresHoldWarn = 89;
                        thresHoldErr = 98;
                    }

                    // for cubic growth
                    maxStepwise = getCubicGrowthRate(thresHoldWarn, thresHoldErr);

                    // Each drive's first character is compared with the ignored list using exact,
                    // case-sensitive string equality. Example: the entry "D" skips "D:\" but the
                    // entry "d" does not.
                    foreach (DriveInfo drv in driveSpace.getDrives())
                    {
                        //skip ignored drives
                        if (ignoredDrives.Contains(drv.Name[0].ToString()))
                        {
                            continue;
                        }

                        //set thresholds
                        string syntax = "10|%";
                        // The default threshold "10|%" is passed to the helper. A pro threshold
                        // replaces it and also overrides the points further down.
                        if (proTresh != "-1|B")
                        {
                            syntax = proTresh;
                        }

                        Result agentResult = new Result("", 1, "");
                        // The helper is called once per drive with the lower-case letter. The
                        // drive's details are read from the JSON array data.driveInfo.
                        agentResult = driveSpace.getDiskSpaceResult(drv.Name[0].ToString().ToLower(), syntax, agentResult);

                        double localPoints = 0;
                        JArray drvDetails = (JArray)((JObject)agentResult.toJson()["data"])["driveInfo"];
                        // Without details the drive only gets a drvSpaceErrs entry with its letter
                        // and is not scored.
                        if (drvDetails == null)
                        {
                            ResultValue noData = new ResultValue(ResultState.ERROR);
                            noData.addValue("letter", drv.Name[0].ToString());
                            result.addValue("drvSpaceErrs", noData);
                        }
                        else
                        {
                            foreach (JObject item in drvDetails)
                            {
                                JValue driveLetter = (JValue)item["letter"];
                                JValue drvSpace = (JValue)item["valuePerc"];
                                JValue fullName = null;
                                try
                                {
                                    fullName = (JValue)(item["fullName"]);
                                }
                                catch { }

                                // valuePerc is the free percentage as text. It is parsed further
                                // down and turned into the used percentage.
                                string usedSpace = drvSpace.Value.ToString();
                                double oldValue = -1;

                                try
                                {
                                    if (string.IsNullOrEmpty(driveLetter.Value.ToString()))
                                    {
                                        continue;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    // getUSBDrives returns keys such as "E:", so both the bare
                                    // letter and the letter with a colon are looked up. If the
                                    // lookup fails, the error is swallowed and the drive is
                                    // scored.
                                    Dictionary<string, string> usbDrives = getUSBDrives();
                                    if (usbDrives.ContainsKey(driveLetter.Value.ToString()) || usbDrives.ContainsKey(driveLetter.Value.ToString() + ":"))
                                    {
                                        // we ignore USB drives
                                        continue;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                // Volumes are skipped by label or full name when they match a
                                // short list of recovery or sync names in lower case. Only
                                // "hp_recovery" is matched as a substring; the others must match
                                // exactly.
                                if (!driveLetter.Value.ToString().ToLower().Contains("hp_recovery")
                                        && !(driveLetter.Value.ToString().ToLower() == "recovery image")
                                        && !(driveLetter.Value.ToString().ToLower() == "google drive file stream")
                                        && !(driveLetter.Value.ToString().ToLower() == "lenovo recovery"))
                                {
                                    try
                                    {
                                        // fullName can be absent. The resulting null access is
                                        // caught, and the volume is then scored normally.
                                        if (fullName.Value.ToString().ToLower().Contains("hp_recovery")
                                             || fullName.Value.ToString().ToLower() == "recovery image"
                                             || fullName.Value.ToString().ToLower() == "google drive file stream"
                                             || fullName.Value.ToString().ToLower() == "lenovo recovery")
                                        {
                                            // we ignore HP Recovery
                                            continue;
                                        }
                                    }
                                    catch { }

                                    // Example with priority 0.5 (70 to 90 % used): 20 % free means
                                    // 80 % used, which scores 15 × (80 − 70) / 20 = 7.5 points.
                                    oldValue = QuaneVex.Agents.Helpers.Windows.DoubleParser.parseDouble(usedSpace);

                                    double realValue = 100 - oldValue;
                                    localPoints = getCubicPoints(realValue, maxStepwise, thresHoldWarn);

                                    localPoints = normalizePoints(localPoints);

                                    // With a pro threshold set, the helper's verdict replaces the
                                    // computed score: ERROR forces 15 points and WARNING forces 0.
                                    // Any other state keeps the cubic score.
                                    if (proTresh != "-1|B" && agentResult.State == ResultState.ERROR)
                                    {
                                        localPoints = 15;
                                    }
                                    else if (proTresh != "-1|B" && agentResult.State == ResultState.WARNING)
                                    {
                                        localPoints = 0;
                                    }

                                    ResultValue drvPointsRV = null;
                                    SingleResult newPoints = new SingleResult();
                                    // Above the threshold the result turns to ERROR and the line
                                    // says ERROR; otherwise the line is OK with a WARNING entry.
                                    if (localPoints > compareValue)
                                    {
                                        newPoints.State = ResultState.ERROR;
                                        result.State = ResultState.ERROR;
                                        drvPointsRV = new ResultValue(ResultState.ERROR);
                                        builder.AppendLine("--ERROR: Volume " + driveLetter.Value.ToString() + " has " + drvSpace.Value + " % percent free space ( " + localPoints.ToString() + " points )");
                                    }
                                    else
                                    {
                                        newPoints.State = ResultState.WARNING;
                                        drvPointsRV = new ResultValue(ResultState.WARNING);
                                        builder.AppendLine("--OK: Volume " + driveLetter.Value.ToString() + " has " + drvSpace.Value + " % percent free space ( " + localPoints.ToString() + " points )");
                                    }
                                    newPoints.Points = localPoints;
                                    // The dictionary is keyed by volume name. A second volume with
                                    // the same name would make Add throw and end the check in the
                                    // catch.
                                    pointsDriveDict.Add(driveLetter.Value.ToString(), newPoints);

                                    drvPointsRV.addValue("drvName", driveLetter.Value.ToString());
                                    drvPointsRV.addValue("drvSpacePerc", drvSpace.Value.ToString());

                                    try
                                    {
                                        string drvValue = ((JValue)item["value"]).Value.ToString();
                                        string drvTotal = ((JValue)item["total"]).Value.ToString();
                                        string drvUnit = ((JValue)item["unit"]).Value.ToString();

                                        drvPointsRV.addValue("free", drvValue);
                                        drvPointsRV.addValue("total", drvTotal);
                                        drvPointsRV.addValue("unit", drvUnit);
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    // In the pro version the raw free percentage is also written
                                    // as a measurement value per volume.
                                    if (isProVersion)
                                    {
                                        result.MeasurementValues.setValue("Free space of " + driveLetter.Value.ToString() + " in %", (double)drvSpace.Value);
                                    }

                                    drvPointsRV.addValue("localDrvPoints", localPoints.ToString());
                                    result.addValue("drvSpaceInfo", drvPointsRV);

                                    // The check's points are those of the fullest volume. Example:
                                    // volumes scoring 0 and 7.5 give 7.5.
                                    if (localPoints > points)
                                    {
                                        points = localPoints;
                                    }
                                }
                            }
                        }
                    }
                    // The final table state uses the maximum over all scored volumes. With no
                    // scored volumes the points stay 0 and the state is WARNING.
                    if (points > compareValue)
                    {
                        result.State = ResultState.ERROR;
                        pcPointsTable = new ResultValue(ResultState.ERROR);
                    }
                    else
                    {
                        pcPointsTable = new ResultValue(ResultState.WARNING);
                    }
                }
                catch (Exception e)
                {
                    // A failure anywhere in the loop marks the result ERROR and adds
                    // driveNoSpaceData. The points reached so far are kept.
                    log4.Error("PC Agent  - in drive space check", e);
                    builder.AppendLine("--ERROR: Drive Space could not be obtained");
                    pcPointsTable = new ResultValue(ResultState.NORMAL);
                    result.addValue("driveNoSpaceData", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                }
                foreach (KeyValuePair<string, SingleResult> singleVal in pointsDriveDict)
                {
                    ResultValue single = new ResultValue(singleVal.Value.State);
                    single.addValue("points", singleVal.Value.Points);
                    pcPointsTable.addValue("singlePoints", single);
                }

                oldMessage.AppendLine("-Freespace, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("-Freespace, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("------------------------------------------------------");
                oldCheckMessage.AppendLine(builder.ToString());
                result.MeasurementValues.setValue("Drivespace Health", points);

                pcPointsTable.addValue("resultOfCheck", points);
                totalPCPoints += points;

                result.addValue("drvSpaceOverview", pcPointsTable);
                pcPointsTable.addValue("checkName", "Drive Space");
                result.addValue("pcPointsTable", pcPointsTable);
            }
            return result;
        }

        /// <summary>
        /// Scores disk and volume health reported by the drive health helper, one entry per drive
        /// letter. A healthy drive scores 0 points. A problem scores 15 points at once with
        /// priority 1, and with lower priorities a score that grows with the days since the problem
        /// was first seen. Hardware disk details are copied into the result when the helper reports
        /// them.
        /// </summary>
        private Result testDriveHealth(double prioDrvHealth, double compareValue, int interval, Result result)
        {
            if (prioDrvHealth != -1)
            {
                double points = 0;
                checksDone += 1;
                ResultValue pcPointsTable = null;
                StringBuilder builder = new StringBuilder();
                Dictionary<string, SingleResult> pointsDrvHealthDict = new Dictionary<string, SingleResult>();
                try
                {
                    // Finding no drives at all scores 15 points and turns the result to ERROR.
                    if (driveHealth.getDrives().Count == 0)
                    {
                        result.State = ResultState.ERROR;
                        points = 15;
                        result.addValue("drvHealthNotFound", new ResultValue(ResultState.ERROR));
                        pcPointsTable = new ResultValue(ResultState.ERROR);
                        builder.AppendLine("--ERROR: No drives available!");
                    }
                    else
                    {
                        JArray hwDisks = null;
                        foreach (KeyValuePair<string, DriveObject> vDisk in driveHealth.getDrives())
                        {
                            // A fresh Result is created for each drive, so the helper's state
                            // applies to that drive only.
                            Result drvHealthMain = new Result("1", 1, "");
                            try
                            {
                                if (string.IsNullOrEmpty(vDisk.Value.DriveLetter.Trim()))
                                {
                                    continue;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                Dictionary<string, string> usbDrives = getUSBDrives();
                                // USB drives are skipped just as in the drive space check, by
                                // matching the letter with or without a colon.
                                if (usbDrives.ContainsKey(vDisk.Value.DriveLetter) || usbDrives.ContainsKey(vDisk.Value.DriveLetter + ":"))
                                {
                                    // ignore USB drives
                                    continue;
                                }
                            }
                            catch (Exception)
                            {
                            }

                            // The helper is called with the drive's key and the run interval. The
                            // other arguments are passed through unchanged.
                            drvHealthMain = driveHealth.getDiskHealthResult(vDisk.Key, -1, false, true, interval, drvHealthMain);

                            bool isV2 = false;
                            bool isOldVolInfo = false;
                            double localPoints = 0;
                            JObject healthData = (JObject)drvHealthMain.toJson()["data"];
                            // The helper data comes in three shapes: diskAPI (V2, with the health
                            // in diskHealth), diskHealthInfo (disk and volume health with
                            // descriptions) or oldVolInfo (diskState). The data is read when
                            // diskAPI is present or when drvnotfound is absent.
                            if (healthData.ContainsKey("diskAPI") || !healthData.ContainsKey("drvnotfound"))
                            {
                                // The array is looked up in order: diskAPI first, then
                                // diskHealthInfo, then oldVolInfo. The flags set here decide which
                                // fields are read for the text below.
                                JArray diskArr = (JArray)healthData["diskAPI"];
                                if (diskArr == null)
                                {
                                    diskArr = (JArray)healthData["diskHealthInfo"];
                                    if (diskArr == null)
                                    {
                                        diskArr = (JArray)healthData["oldVolInfo"];
                                        isOldVolInfo = true;
                                    }
                                }
                                else
                                {
                                    isV2 = true;
                                }
                                foreach (JObject item in diskArr)
                                {
                                    if (diskArr == null)
                                    {
                                        log4.Debug("VDS Debug for PC Agent when diskArr is null: " + healthData.ToString());
                                        continue;
                                    }

                                    double days = 0;
                                    // These checks use the helper's WARNING state as the healthy
                                    // case, which scores 0 points. Any other state is a problem:
                                    // priority 1 scores 15 points at once, while 0.5 and 0.25
                                    // score by days in error under the "drivehealth" key.
                                    if (drvHealthMain.State != ResultState.WARNING)
                                    {
                                        // With priority 1, the check's points are set directly to
                                        // the maximum, with no days-in-error tracking.
                                        if (prioDrvHealth == 1)
                                        {
                                            points = 15;
                                            localPoints = 15;
                                        }
                                        else
                                        {
                                            // The first failing run stores the current time, so
                                            // the days start at 0 and the score starts at 1.
                                            DateTime newDate = DateTime.Now;
                                            if (savedData.ContainsKey("drivehealth"))
                                            {
                                                newDate = DateTime.Parse(savedData["drivehealth"].ToString());
                                                if (newDate == DateTime.MinValue)
                                                {
                                                    newDate = DateTime.Now;
                                                    savedData["drivehealth"] = newDate;
                                                }
                                            }
                                            else
                                            {
                                                savedData.Add("drivehealth", newDate);
                                            }
                                            // With priority 0.5 (base 3.872), 1 day scores 3.9 and
                                            // 2 days score 15.0. With priority 0.25 (base 1.472),
                                            // 1 day scores 1.5 and about 7 days reach 15.
                                            days = Math.Round((DateTime.Now - newDate).TotalDays, 1);

                                            if (prioDrvHealth == 0.5)
                                            {
                                                localPoints = 1d * Math.Pow(3.872d, days);
                                            }
                                            if (prioDrvHealth == 0.25)
                                            {
                                                localPoints = 1d * Math.Pow(1.472d, days);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        localPoints = 0;
                                    }

                                    localPoints = normalizePoints(localPoints);

                                    ResultValue drvPointsRV = null;
                                    SingleResult newPoints = new SingleResult();

                                    // Every shape carries the volume name in "name". The remaining
                                    // fields depend on the shape detected above.
                                    string driveLetter = ((JValue)item["name"]).Value.ToString();
                                    string oldState = "N/A";
                                    string info1 = "N/A";
                                    string info2 = string.Empty;

                                    // V2 and oldVolInfo data fill only the volume status. The
                                    // diskHealthInfo shape fills the status, the disk health and
                                    // the volume health, each with a description.
                                    if (isV2)
                                    {
                                        info2 = ((JValue)item["diskHealth"]).Value.ToString();
                                    }
                                    else if (isOldVolInfo)
                                    {
                                        info2 = ((JValue)item["diskState"]).Value.ToString();
                                    }
                                    else
                                    {
                                        oldState = ((JValue)item["diskdesc"]).Value.ToString();
                                        info1 = ((JValue)item["diskHealth"]).Value.ToString() + "," + ((JValue)item["diskHealthDesc"]).Value.ToString();
                                        info2 = ((JValue)item["volHealth"]).Value.ToString() + "," + ((JValue)item["volHealthDesc"]).Value.ToString();
                                    }

                                    if (localPoints > compareValue)
                                    {
                                        newPoints.State = ResultState.ERROR;
                                        result.State = ResultState.ERROR;
                                        drvPointsRV = new ResultValue(ResultState.ERROR);
                                        builder.AppendLine("--ERROR: Volume " + driveLetter + ", Status: " + oldState + " , Disk-Status: " + info1 + ", Volume-Status: " + info2 + " ( " + localPoints.ToString() + " points )");
                                    }
                                    else
                                    {
                                        newPoints.State = ResultState.WARNING;
                                        drvPointsRV = new ResultValue(ResultState.WARNING);
                                        builder.AppendLine("--OK: Volume " + driveLetter + ", Status: " + oldState + " , Disk-Status: " + info1 + ", Volume-Status: " + info2 + " ( " + localPoints.ToString() + " points )");
                                    }
                                    newPoints.Points = localPoints;
                                    // The dictionary is keyed by volume name. A repeated name
                                    // makes Add throw, and the catch then scores the whole check
                                    // at 15 points.
                                    pointsDrvHealthDict.Add(driveLetter, newPoints);

                                    drvPointsRV.addValue("name", driveLetter);
                                    drvPointsRV.addValue("onState", oldState);
                                    drvPointsRV.addValue("diskState", info1);
                                    drvPointsRV.addValue("volState", info2);
                                    if (isV2)
                                    {
                                        try
                                        {
                                            string cor = ((JValue)item["corrCnt"]).Value.ToString();

                                            drvPointsRV.addValue("corrCnt", cor);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                    drvPointsRV.addValue("localDrvPoints", localPoints.ToString());
                                    result.addValue("diskHealthInfo", drvPointsRV);
                                    if (localPoints > points)
                                    {
                                        points = localPoints;
                                    }
                                    // The extra days line appears only once a problem is older
                                    // than the first run. On the first failing run the days are 0
                                    // and no line is written.
                                    if (days != 0)
                                    {
                                        builder.AppendLine("---INFO: Problem protocolled since " + days.ToString() + " days.");
                                        ResultValue daysInfo = new ResultValue(ResultState.NORMAL);
                                        daysInfo.addValue("days", days);
                                        result.addValue("diskDaysInfo", daysInfo);
                                    }
                                }
                                if (isV2)
                                {
                                    try
                                    {
                                        // Hardware disk details are read only from V2 data. A
                                        // missing or wrong-typed field is ignored.
                                        hwDisks = (JArray)healthData["hwDisks"];
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                try
                                {
                                    if (hwDisks != null)
                                    {
                                        foreach (JObject item in hwDisks)
                                        {
                                            // The state text must be the exact name of a
                                            // ResultState value. A failed parse is swallowed by
                                            // the surrounding catch, and the remaining hardware
                                            // disks are then not reported.
                                            ResultValue pcPoints = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));

                                            // Every field except "state" is copied as text. Array
                                            // fields are copied element by element under the same
                                            // name.
                                            foreach (JProperty child in item.Children())
                                            {
                                                if (child.Name != "state")
                                                {
                                                    if (child.Value.Type != JTokenType.Array)
                                                    {
                                                        JValue cVal = (JValue)child.Value;
                                                        pcPoints.addValue(child.Name, cVal.Value.ToString());
                                                    }
                                                    else
                                                    {
                                                        JArray cPoints = (JArray)child.Value;
                                                        JObject protocol = new JObject();
                                                        foreach (JObject val in cPoints)
                                                        {
                                                            pcPoints.addValue(child.Name, val);
                                                        }
                                                    }
                                                }
                                            }

                                            result.addValue("hwDisks", pcPoints);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }

                    // The table state uses the worst volume's points, kept as the running maximum
                    // in the loop above.
                    if (points > compareValue)
                    {
                        result.State = ResultState.ERROR;
                        pcPointsTable = new ResultValue(ResultState.ERROR);
                    }
                    else
                    {
                        pcPointsTable = new ResultValue(ResultState.WARNING);
                    }
                }
                catch (Exception e)
                {
                    // Any failure scores the whole check at 15 points and adds driveNoHealthData.
                    log4.Error("PC Agent  - in drive health check", e);
                    builder.AppendLine("--ERROR: Drive Health could not be obtained");
                    pcPointsTable = new ResultValue(ResultState.ERROR);
                    points = 15;
                    result.addValue("driveNoHealthData", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                }
                foreach (KeyValuePair<string, SingleResult> singleVal in pointsDrvHealthDict)
                {
                    ResultValue single = new ResultValue(singleVal.Value.State);
                    single.addValue("points", singleVal.Value.Points);
                    pcPointsTable.addValue("singlePoints", single);
                }

                oldMessage.AppendLine("-Drive Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("-Drive Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("------------------------------------------------------");
                oldCheckMessage.AppendLine(builder.ToString());
                // This writes its own measurement key, separate from the drive space check.
                result.MeasurementValues.setValue("Drive Health", points);
                oldCheckMessage.AppendLine("");
                totalPCPoints += points;

                pcPointsTable.addValue("resultOfCheck", points);
                result.addValue("diskHealthOverview", pcPointsTable);
                pcPointsTable.addValue("checkName", "Drive Health");
                result.addValue("pcPointsTable", pcPointsTable);
            }

            return result;
        }

        /// <summary>
        /// Counts bad disk events in the event log over a window of days that depends on the
        /// priority. Any such event scores the full 15 points, whatever the number of events; no
        /// events score 0.
        /// </summary>
        private Result testDriveEvents(double prioDriveEvts, double compareValue, Result result)
        {
            if (prioDriveEvts != -1)
            {
                ResultValue pcPointsTable = null;
                StringBuilder builder = new StringBuilder();
                double points = 0;
                checksDone += 1;
                try
                {
                    int days = 3;

                    // Priority 1 looks back 7 days, 0.5 looks back 3 days and 0.25 looks back 1
                    // day; other values keep 3 days. A stricter priority therefore keeps an old
                    // event counting longer.
                    if (prioDriveEvts == 1)
                    {
                        days = 7;
                    }
                    if (prioDriveEvts == 0.5)
                    {
                        days = 3;
                    }
                    if (prioDriveEvts == 0.25)
                    {
                        days = 1;
                    }

                    // Each returned entry carries its time and text. Both are written to the
                    // details and to the events list.
                    List<DriveHealthFunctions.EventData> badEvents = driveHealth.readEventHealthV2(days);
                    // Example: a single event 2 days old scores 15 points with priority 1 or 0.5,
                    // but is outside the window with priority 0.25.
                    if (badEvents.Count > 0)
                    {
                        points = 15;
                        builder.AppendLine("--ERROR: " + badEvents.Count + " bad disk events found in the last " + days + " days");
                        ResultValue dskEvErr = new ResultValue(ResultState.ERROR);
                        dskEvErr.addValue("days", days);
                        dskEvErr.addValue("count", badEvents.Count);
                        foreach (DriveHealthFunctions.EventData entry in badEvents)
                        {
                            builder.AppendLine("---Ocurred at " + entry.Occured);
                            builder.AppendLine("---Message:   " + entry.Text);
                            JObject val = new JObject();
                            val.Add("date", entry.Occured);
                            val.Add("msg", entry.Text);
                            dskEvErr.addValue("events", val);
                        }
                        result.addValue("dskEvErr", dskEvErr);
                    }
                    else
                    {
                        points = 0;
                        builder.AppendLine();
                        builder.AppendLine("--OK: No bad disk events found in the last " + days + " days");
                        ResultValue dskEvErr = new ResultValue(ResultState.WARNING);
                        dskEvErr.addValue("days", days);
                        result.addValue("dskNoEvtFnd", dskEvErr);
                    }

                    if (points > compareValue)
                    {
                        result.State = ResultState.ERROR;
                        pcPointsTable = new ResultValue(ResultState.ERROR);
                    }
                    else
                    {
                        pcPointsTable = new ResultValue(ResultState.WARNING);
                    }
                }
                catch (Exception e)
                {
                    points = 15;
                    log4.Error("PC Agent  - in drive events check", e);
                    builder.AppendLine("--ERROR: Drive events could not be obtained");
                    pcPointsTable = new ResultValue(ResultState.NORMAL);
                    result.addValue("driveEvtNoHealthData", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                }

                oldMessage.AppendLine("-Drive Events, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("-Drive Events, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("------------------------------------------------------");
                oldCheckMessage.AppendLine(builder.ToString());
                oldCheckMessage.AppendLine("");
                result.MeasurementValues.setValue("Drive Events", points);
                pcPointsTable.addValue("resultOfCheck", points);

                result.addValue("driveEvtOverview", pcPointsTable);
                totalPCPoints += points;
                pcPointsTable.addValue("checkName", "Drive Events");
                result.addValue("pcPointsTable", pcPointsTable);
            }
            return result;
        }

        /// <summary>
        /// Scores the issue count reported by the hack alert helper over the run interval, on a
        /// straight line from 0 issues up to a priority-dependent count that gives 15 points.
        /// Monitoring that has just started scores 0 points, and a failed initialisation scores 15.
        /// </summary>
        private Result testHackAlert(double prioHackAlert, double compareValue, int interval, Result result)
        {
            if (prioHackAlert != -1)
            {
                ResultValue pcPointsTable = null;
                StringBuilder builder = new StringBuilder();
                double points = 0;
                checksDone += 1;
                try
                {
                    Result hackAlertOutput = new Result("", 1, "");
                    // The helper gets the run interval and the value 35, and the result is read
                    // from its data object.
                    hackAlertOutput = hackAlert.getHackAlertStatus(interval, 35, hackAlertOutput);
                    JObject xyz = (JObject)(hackAlertOutput.toJson()["data"]);

                    // The presence of a "monstarted" array means monitoring has just begun. This
                    // scores 0 points with a WARNING entry.
                    if ((JArray)xyz["monstarted"] != null)
                    {
                        pcPointsTable = new ResultValue(ResultState.WARNING);
                        result.addValue("hackMonStarted", new ResultValue(ResultState.WARNING));
                        builder.AppendLine("--INFO: Initialised check, waiting for attempts..");
                    }
                    else
                    {
                        JArray hackInfo = (JArray)xyz["hackInfo"];

                        // A missing hackInfo array means initialisation failed. This scores 15
                        // points, although it does not turn the result to ERROR unless 15 is above
                        // the threshold.
                        if (hackInfo == null)
                        {
                            points = 15;
                            pcPointsTable = new ResultValue(ResultState.ERROR);
                            result.addValue("hackInitFailed", new ResultValue(ResultState.ERROR));
                            builder.AppendLine("--ERROR: Initialisation of hack check failed");
                        }
                        else
                        {
                            // Priority 1 reaches 15 points at 5 issues, 0.5 at 20 issues and 0.25
                            // at 35 issues. Other values keep 20.
                            int startVal = 0;
                            int endVal = 20;
                            if (prioHackAlert == 1)
                            {
                                endVal = 5;
                            }
                            if (prioHackAlert == 0.5)
                            {
                                endVal = 20;
                            }
                            if (prioHackAlert == 0.25)
                            {
                                endVal = 35;
                            }
                            double maxStepwise = getCubicGrowthRate(startVal, endVal);
                            foreach (JToken item in hackInfo)
                            {
                                // Example with priority 0.5: 4 issues score 15 × 4 / 20 = 3.0
                                // points, and 20 or more issues score 15.
                                int thisCount = int.Parse(((JValue)((JObject)item)["count"]).Value.ToString());

                                points = getCubicPoints(thisCount, maxStepwise, startVal);

                                points = normalizePoints(points);
                                ResultValue thisValue = null;
                                if (points > compareValue)
                                {
                                    result.State = ResultState.ERROR;
                                    thisValue = new ResultValue(ResultState.ERROR);
                                    builder.AppendLine("--ERROR: " + thisCount.ToString() + " issues in the last " + interval.ToString() + " minutes");
                                }
                                else
                                {
                                    thisValue = new ResultValue(ResultState.WARNING);
                                    builder.AppendLine("--OK: " + thisCount.ToString() + " issues in the last " + interval.ToString() + " minutes");
                                }

                                thisValue.addValue("count", thisCount.ToString());
                                thisValue.addValue("interval", interval.ToString());
                                result.addValue("hackInfo", thisValue);
                            }
                        }
                    }

                    if (points > compareValue)
                    {
                        result.State = ResultState.ERROR;
                        pcPointsTable = new ResultValue(ResultState.ERROR);
                    }
                    else
                    {
                        pcPointsTable = new ResultValue(ResultState.WARNING);
                    }
                }
                catch (Exception e)
                {
                    points = 15;
                    log4.Error("PC Agent  - in hack alert check", e);
                    builder.AppendLine("--ERROR: Hack alert information could not be obtained");
                    pcPointsTable = new ResultValue(ResultState.NORMAL);
                    result.addValue("hackNoData", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                }

                oldMessage.AppendLine("-Hack Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("-Hack Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("------------------------------------------------------");
                oldCheckMessage.Append(builder.ToString());
                oldCheckMessage.AppendLine("");
                result.MeasurementValues.setValue("Hack Health", points);

                pcPointsTable.addValue("resultOfCheck", points);
                result.addValue("hackOverview", pcPointsTable);
                totalPCPoints += points;
                pcPointsTable.addValue("checkName", "Hack Alert");
                result.addValue("pcPointsTable", pcPointsTable);
            }

            return result;
        }

        /// <summary>
        /// Scores drive wear and health from SMART data per drive. SSD life is scored on a straight
        /// line, and other drives by their health state. Results are cached in the store, so a
        /// later run that gets no data can report the last result if that result is less than a day
        /// old. On a VM the check is skipped and not counted.
        /// </summary>
        private Result testSMARTHealth(double prioSMART, double compareValue, Result result)
        {
            if (prioSMART != -1)
            {
                // The last success time is read before the scan, so the fallback compares against
                // the previous successful scan. An unreadable stored date throws here, outside the
                // try block, and ends up in getPCHealth's catch.
                DateTime lastSuccessSMARTCheck = lastSmartVerification();
                double points = 0;
                StringBuilder builder = new StringBuilder();
                ResultValue pcPointsTable = null;
                Dictionary<string, SingleResult> pointsDriveSmart = new Dictionary<string, SingleResult>();
                try
                {
                    // In a virtual machine there is no SMART data, so the check is skipped and not
                    // counted in checksDone.
                    if (isVMTest())
                    {
                        // test disabled
                        prioSMART = -1;
                        // The VM case adds a note only to the details. The common tail still adds
                        // a 0-point summary line and table entry.
                        result.addValue("smartDueToVM", new ResultValue(ResultState.NORMAL));
                        pcPointsTable = new ResultValue(ResultState.NORMAL);
                        oldCheckMessage.AppendLine("-SMART Health, 0 Points");
                        oldCheckMessage.AppendLine("------------------------------------------------------");
                        oldCheckMessage.AppendLine("--Information: VM detected, no SMART check done. ");
                        oldCheckMessage.AppendLine();
                    }
                    else
                    {
                        // The check is counted only when it actually scans.
                        checksDone += 1;
                        List<SmartHealthResult> currentResultObjects = null;

                        // The disk info helper returns one entry per drive, with SSD life and a
                        // health state.
                        CrystalDiskInfo info = new CrystalDiskInfo();
                        List<CrystalResult> drives = info.getDiskInfo();
                        if (drives.Count == 0)
                        {
                            // An empty scan is retried once after 15 seconds, which blocks the
                            // whole health run for that time.
                            Thread.Sleep(15 * 1000);
                            drives = info.getDiskInfo();
                        }
                        if (drives.Count == 0)
                        {
                            // With no data, a result counts as stale when the last success is at
                            // least a day old or was never recorded; this scores 15 points.
                            // Otherwise the cached per-drive results are reported, and the summary
                            // notes their age.
                            if ((DateTime.Now - lastSuccessSMARTCheck).TotalDays >= 1 || lastSuccessSMARTCheck == DateTime.MinValue)
                            {
                                result.State = ResultState.ERROR;
                                points = 15;
                                result.addValue("smartNoData", new ResultValue(ResultState.ERROR));
                                pcPointsTable = new ResultValue(ResultState.ERROR);
                                builder.AppendLine("--ERROR: No SMART Data could be obtained!");
                            }
                            else
                            {
                                currentResultObjects = loadCurrentSmartResult();
                                oldMessage.AppendLine("--INFO: This information is out dated and from the last successfull check from " + lastSuccessSMARTCheck.ToString());
                            }
                        }
                        else
                        {
                            currentResultObjects = new List<SmartHealthResult>();
                            foreach (CrystalResult item in drives)
                            {
                                SmartHealthResult thisResultObject = new SmartHealthResult();
                                double localPoints = 0;
                                // An SsdLife of -1 marks a drive without a life value, which is
                                // then scored by its health state. For SSDs the worn percentage is
                                // 100 minus the remaining life.
                                if (item.SsdLife != -1)
                                {
                                    // Example with priority 0.5 (0 to 75 % worn): 70 % life left
                                    // means 30 % worn, which scores 15 × 30 / 75 = 6.0 points; 25
                                    // % life left scores 15.
                                    double realValue = 100 - item.SsdLife;
                                    int startVal = 0;
                                    int endVal = 75;
                                    // Priority 1 reaches 15 points at 60 % worn, 0.5 at 75 % and
                                    // 0.25 at 90 %. Other values keep 75.
                                    if (prioSMART == 1)
                                    {
                                        endVal = 60;
                                    }
                                    if (prioSMART == 0.5)
                                    {
                                        endVal = 75;
                                    }
                                    if (prioSMART == 0.25)
                                    {
                                        endVal = 90;
                                    }
                                    double maxStepwise = getCubicGrowthRate(startVal, endVal);

                                    localPoints += getCubicPoints(realValue, maxStepwise, startVal);

                                    log4.Debug("ssd Life: " + item.SsdLife.ToString());
                                    thisResultObject.SsdLife = item.SsdLife;
                                    if (isProVersion)
                                    {
                                        result.MeasurementValues.setValue("SSD Life ( " + item.Drive + ") in %", item.SsdLife);
                                    }
                                }
                                else
                                {
                                    // Health states not listed in the switch keep 0 points.
                                    switch (item.Health)
                                    {
                                        case HealthState.GOOD:
                                            localPoints = 0;
                                            break;

                                        case HealthState.CAUTION:
                                            // CAUTION scores 12.5 × 0.25 = 3.125 with priority
                                            // 0.25, which rounds to 3.1. Any other priority scores
                                            // the full 15.
                                            if (prioSMART == 0.25)
                                            {
                                                localPoints = (12.5 * prioSMART);
                                            }
                                            else
                                            {
                                                localPoints = 15;
                                            }
                                            break;

                                        // BAD and UNKNOWN always score 15, whatever the priority.
                                        case HealthState.BAD:
                                        case HealthState.UNKNOWN:
                                            localPoints = 15;
                                            break;
                                    }
                                    thisResultObject.StatusInfo = item.Health.ToString();
                                }
                                // Each drive's score is clamped before it is compared with the
                                // running maximum.
                                localPoints = normalizePoints(localPoints);
                                builder.AppendLine("Check on drive " + item.Drive);
                                builder.AppendLine("-- " + localPoints.ToString() + " Points");
                                thisResultObject.Drive = item.Drive;
                                thisResultObject.LocalPoints = localPoints;
                                if (localPoints > points)
                                {
                                    points = localPoints;
                                }

                                SingleResult drvState = new SingleResult();
                                if (localPoints > compareValue)
                                {
                                    drvState.State = ResultState.ERROR;
                                    result.State = ResultState.ERROR;
                                    thisResultObject.DrvState = ResultState.ERROR;
                                }
                                else
                                {
                                    drvState.State = ResultState.WARNING;
                                    thisResultObject.DrvState = ResultState.WARNING;
                                }
                                // LocalSMARTPoints stores the running maximum at this drive. The
                                // last drive's value therefore equals the maximum over all drives,
                                // and the reporting loop below relies on that when it assigns
                                // points from each item in turn.
                                thisResultObject.LocalSMARTPoints = points;

                                currentResultObjects.Add(thisResultObject);
                            }

                            // Saving the results and the time is what makes the stale-data
                            // fallback possible on a later empty scan.
                            saveCurrentSmartResult(currentResultObjects);
                        }

                        // The same reporting path serves both fresh and cached results. With
                        // neither available, no per-drive entries are written.
                        if (currentResultObjects != null)
                        {
                            foreach (SmartHealthResult item in currentResultObjects)
                            {
                                ResultValue driveResult = new ResultValue(ResultState.NORMAL);

                                driveResult.addValue("ssdLife", item.SsdLife);
                                if (item.StatusInfo != null)
                                {
                                    driveResult.addValue("statusInfo", item.StatusInfo);
                                }
                                driveResult.addValue("drive", item.Drive);
                                driveResult.addValue("localPoints", item.LocalPoints);
                                driveResult.addValue("drvState", item.DrvState);
                                result.addValue("smartDriveInfo", driveResult);

                                // points is overwritten by each item. After the loop it holds the
                                // last drive's running maximum, which is the highest score of all
                                // drives.
                                points = item.LocalSMARTPoints;
                                if (points > compareValue)
                                {
                                    pcPointsTable = new ResultValue(ResultState.ERROR);
                                    result.State = ResultState.ERROR;
                                }
                                else
                                {
                                    pcPointsTable = new ResultValue(ResultState.WARNING);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure scores 15 points and adds smartNoData, the same marker used when
                    // no data is found.
                    points = 15;
                    log4.Error("PC Agent  - in smart check", e);
                    pcPointsTable = new ResultValue(ResultState.ERROR);
                    result.State = ResultState.ERROR;
                    builder.AppendLine("--ERROR: No SMART Data could be obtained!");
                    result.addValue("smartNoData", new ResultValue(ResultState.ERROR));
                }

                foreach (KeyValuePair<string, SingleResult> singleVal in pointsDriveSmart)
                {
                    ResultValue single = new ResultValue(singleVal.Value.State);
                    single.addValue("points", singleVal.Value.Points);
                    pcPointsTable.addValue("singlePoints", single);
                }
                pcPointsTable.addValue("resultOfCheck", points);

                oldMessage.AppendLine("-SMART Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("-SMART Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("------------------------------------------------------");
                oldCheckMessage.AppendLine(builder.ToString());
                result.addValue("smartOverview", pcPointsTable);
                totalPCPoints += points;
                result.MeasurementValues.setValue("SMART Health", points);
                pcPointsTable.addValue("checkName", "S.M.A.R.T.");
                result.addValue("pcPointsTable", pcPointsTable);
            }
            return result;
        }

        /// <summary>
        /// Returns MinValue when no store is set or no value is stored. The value is written with
        /// DateTime.Now.ToString() in saveCurrentSmartResult and read back here with
        /// DateTime.Parse, which throws to the caller if it cannot read the text.
        /// </summary>
        public DateTime lastSmartVerification()
        {
            DateTime result = DateTime.MinValue;
            if (db != null)
            {
                // The key is global rather than per agent, unlike the days-in-error map.
                string lastVal = db.readFromDB("lastSmartHealthVerification");
                if (!string.IsNullOrEmpty(lastVal))
                {
                    result = DateTime.Parse(lastVal);
                }
            }

            return result;
        }

        /// <summary>
        /// Stores the per-drive results as JSON and the current time as the last successful scan.
        /// Failures are only logged, so the previous cache stays in place.
        /// </summary>
        public void saveCurrentSmartResult(List<SmartHealthResult> smartResult)
        {
            try
            {
                string json = JsonConvert.SerializeObject(smartResult);
                if (db != null)
                {
                    // Both keys are written together, so the cached results and their time stay
                    // consistent.
                    db.saveInDB("smartHealthData", json);
                    db.saveInDB("lastSmartHealthVerification", DateTime.Now.ToString());
                }
            }
            catch (Exception e)
            {
                log4.Debug("smartHealthData, saving result failed", e);
            }
        }

        /// <summary>
        /// Returns null when no store is set, and also when the stored text is missing or cannot be
        /// deserialized. The caller then reports no per-drive entries.
        /// </summary>
        public List<SmartHealthResult> loadCurrentSmartResult()
        {
            List<SmartHealthResult> result = null;
            try
            {
                if (db != null)
                {
                    result = JsonConvert.DeserializeObject<List<SmartHealthResult>>(db.readFromDB("smartHealthData"));
                }
            }
            catch (Exception e)
            {
                log4.Debug("smartHealthData, loading result failed", e);
            }

            return result;
        }

        /// <summary>
        /// Per-drive SMART record that is both reported and cached as JSON. SsdLife is -1 for
        /// drives scored by health state, whose state name goes into StatusInfo. DrvState is ERROR
        /// or WARNING depending on the threshold.
        /// </summary>
        public class SmartHealthResult
        {
            public int SsdLife { get; set; }
            public string StatusInfo { get; set; }
            /// <summary>
            /// Defaults to MinValue; none of the methods shown assign it.
            /// </summary>
            public DateTime Timestamp { get; set; } = DateTime.MinValue;
            public double LocalPoints { get; set; }
            public string Drive { get; set; }
            public ResultState DrvState { get; set; }
            public double LocalSMARTPoints { get; set; }
        }

        /// <summary>
        /// Scores pending important updates and the state of the last update run, with days in
        /// error kept under the "windowsupdate" key. The first call on an instance replays the last
        /// saved result instead of searching. When patch management is detected, the check only
        /// writes a note and is not counted.
        /// </summary>
        public Result testWindowsUpdate(double prioWU, double comparePoints, Result result)
        {
            // foundPatchManagement looks at the age of matching log files, so recent patch
            // management activity switches this check off.
            if (foundPatchManagement())
            {
                oldCheckMessage.AppendLine("-Windows Update Health");
                oldCheckMessage.AppendLine("------------------------------------------------------");
                oldCheckMessage.AppendLine("--INFO: check disabled due to Patch Management usage on this system");
                oldCheckMessage.AppendLine();
                result.addValue("noWUDuePM", new ResultValue(ResultState.NORMAL));
            }
            else
            {
                // A priority of -1 switches the check off entirely, so it is not counted.
                if (prioWU != -1)
                {
                    ResultValue pcPointsTable = null;
                    StringBuilder builder = new StringBuilder();
                    double points = 0;
                    try
                    {
                        Result wResult = new Result("", 1, "");
                        JObject resultObj = null;
                        // on the first run the last saved result is used
                        if (firstStart)
                        {
                            // The flag is cleared before anything is read, so even a first call
                            // without saved data makes the next call run a real search.
                            firstStart = false;
                            if (db != null)
                            {
                                // Both the full JSON and the measurement values were saved by the
                                // last real search. Without them the method returns at once: no
                                // text, no points and not counted.
                                var lastVal = db.readFromDB("lastWinUpdJSON");
                                if (!string.IsNullOrEmpty(lastVal))
                                {
                                    // The measurement values are restored into wResult because the
                                    // per-update scoring below iterates over them, not over the
                                    // JSON.
                                    var valStr = db.readFromDB("lastWinUpdResMeasure");
                                    resultObj = JObject.Parse(lastVal);
                                    Dictionary<string, MeasurementParameter> measureVals = JsonConvert.DeserializeObject<Dictionary<string, MeasurementParameter>>(valStr);
                                    wResult.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(MeasurementUnit.PERCENT);
                                    foreach (KeyValuePair<string, MeasurementParameter> pVal in measureVals)
                                    {
                                        wResult.MeasurementValues.setValue(pVal.Key, pVal.Value.Value);
                                    }
                                }
                                else
                                {
                                    return result;
                                }
                            }
                            else
                            {
                                return result;
                            }
                        }
                        else
                        {
                            // The maximum number of days passed to the helper depends on the
                            // priority: 1 gives 30, 0.5 gives 60 and 0.25 gives 90. Other values
                            // keep 60.
                            int maxDays = 60;
                            switch (prioWU)
                            {
                                case 1:
                                    maxDays = 30;
                                    break;

                                case 0.5:
                                    maxDays = 60;
                                    break;

                                case 0.25:
                                    maxDays = 90;
                                    break;
                            }
                            // The search covers the "Automatic Updates (Important)" category. The
                            // remaining arguments are passed through unchanged.
                            wResult = wuHealth.getWindowsUpdateHealth(new List<string> { "Automatic Updates (Important)" }, 20, false, false, false, true, string.Empty, string.Empty, string.Empty, maxDays, false, false, wResult);
                            // Both the measurement values and the full JSON are saved, so the next
                            // first-start run can replay this result.
                            if (db != null)
                            {
                                db.saveInDB("lastWinUpdResMeasure", JsonConvert.SerializeObject(wResult.MeasurementValues.Values));
                                db.saveInDB("lastWinUpdJSON", JsonConvert.SerializeObject(wResult.toJson()));
                            }
                            resultObj = wResult.toJson();
                        }

                        // The check is counted only here, once a live or replayed result is
                        // available.
                        checksDone += 1;
                        JObject mainObj = (JObject)(resultObj["data"]);

                        // A "timeout" array means the update search did not finish. This scores 15
                        // points and turns the result to ERROR.
                        if ((JArray)mainObj["timeout"] != null)
                        {
                            points = 15;
                            result.State = ResultState.ERROR;
                            result.addValue("wuTimeout", new ResultValue(ResultState.ERROR));
                            builder.AppendLine("Timeout!! Search for windows updates took longer than 30 minutes (Please make sure WU is working)");
                        }
                        else
                        {
                            // A "noupdates" array means nothing is pending. This scores 0 points.
                            JArray noUpdates = (JArray)mainObj["noupdates"];

                            string vers = string.Empty;

                            try
                            {
                                // The version is optional. A missing array or field leaves it
                                // empty, and it is then not reported.
                                vers = ((JValue)((JObject)((JArray)mainObj["versionInfo"])[0])["vers"]).Value.ToString();
                            }
                            catch (Exception)
                            {
                            }

                            // Removing the key rather than storing MinValue has the same effect
                            // here: the next pending update starts counting from zero days.
                            if (noUpdates != null)
                            {
                                points = 0;
                                ResultValue noDataAvailable = new ResultValue(ResultState.WARNING);
                                if (!string.IsNullOrEmpty(vers))
                                {
                                    noDataAvailable.addValue("vers", vers);
                                }
                                result.addValue("wuNoUpdates", noDataAvailable);
                                builder.AppendLine("No updates available");
                                // Only the "windowsupdate" entry of the shared map is affected.
                                if (savedData.ContainsKey("windowsupdate"))
                                {
                                    savedData.Remove("windowsupdate");
                                }
                            }
                            else
                            {
                                // Each measurement value is a count of pending updates. Every
                                // entry updates the same problem date and is reported separately.
                                foreach (KeyValuePair<string, MeasurementParameter> param in wResult.MeasurementValues.Values)
                                {
                                    double state = param.Value.Value;

                                    DateTime newDate = DateTime.Now;
                                    if (savedData.ContainsKey("windowsupdate"))
                                    {
                                        newDate = DateTime.Parse(savedData["windowsupdate"].ToString());
                                        if (newDate == DateTime.MinValue)
                                        {
                                            newDate = DateTime.Now;
                                            savedData["windowsupdate"] = newDate;
                                        }
                                    }
                                    else
                                    {
                                        savedData.Add("windowsupdate", newDate);
                                    }

                                    // Zero pending updates resets the date to now and drops the
                                    // key, so this entry scores 1 point if it is not excused
                                    // below.
                                    if (state == 0)
                                    {
                                        newDate = DateTime.Now;
                                        try
                                        {
                                            savedData.Remove("windowsupdate");
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }

                                    double daysInError = -1;

                                    // The lenient priorities ignore up to 5 pending updates.
                                    // Example with priority 0.5: 3 pending score 0 points, while 6
                                    // pending score 1.2134 to the power of the days in error,
                                    // which is 1 point on the first day. Priority 1 never ignores
                                    // pending updates.
                                    if ((prioWU == 0.5 || prioWU == 0.25) && state <= 5)
                                    {
                                        points = 0;
                                    }
                                    else
                                    {
                                        // Priority 1 reaches 15 points after about 3 days, 0.5
                                        // after about 14 days, and any other priority after about
                                        // 31.4 days.
                                        daysInError = Math.Round((DateTime.Now - newDate).TotalDays, 1);

                                        if (prioWU == 1)
                                        {
                                            points = 1d * Math.Pow(2.4662, daysInError);
                                        }
                                        else if (prioWU == 0.5)
                                        {
                                            points = 1d * Math.Pow(1.2134, daysInError);
                                        }
                                        else
                                        {
                                            points = 1d * Math.Pow(1.09, daysInError);
                                        }
                                    }

                                    ResultValue updateData = null;

                                    if (points > comparePoints)
                                    {
                                        result.State = ResultState.ERROR;
                                        updateData = new ResultValue(ResultState.ERROR);
                                        builder.AppendLine("--ERROR: " + state.ToString() + " updates are not installed");
                                    }
                                    else
                                    {
                                        updateData = new ResultValue(ResultState.WARNING);
                                        builder.AppendLine("--OK: " + state.ToString() + " updates are not installed");
                                    }
                                    builder.AppendLine("---INFO: Problem protocolled since " + daysInError.ToString() + " days.");
                                    updateData.addValue("updateCount", param.Value.Value.ToString());
                                    if (daysInError != -1)
                                    {
                                        updateData.addValue("daysInError", daysInError);
                                    }
                                    if (!string.IsNullOrEmpty(vers))
                                    {
                                        updateData.addValue("vers", vers);
                                    }
                                    // Only the first entry of lastUpd is read. Its state must be
                                    // exactly "OK"; any other state forces 15 points, whatever the
                                    // pending-update score.
                                    JObject lastDate = (JObject)(((JArray)mainObj["lastUpd"]).First);
                                    string resLastUpdState = ((JValue)lastDate["state"]).Value.ToString();
                                    string lastDateStr = ((JValue)lastDate["shortDate"]).Value.ToString();

                                    ResultValue lastDateResultItem = null;
                                    // A failing last update overrides the exponential score for
                                    // this entry, so even 0 pending updates with a bad last run
                                    // score 15.
                                    if (resLastUpdState != "OK")
                                    {
                                        points = 15;
                                        lastDateResultItem = new ResultValue(ResultState.ERROR);
                                        builder.AppendLine("--ERROR: Last successfull update is from " + lastDateStr);
                                    }

                                    else
                                    {
                                        lastDateResultItem = new ResultValue(ResultState.WARNING);
                                        builder.AppendLine("--OK: Last successfull update is from " + lastDateStr);
                                    }

                                    lastDateResultItem.addValue("shortDate", lastDateStr);
                                    updateData.addValue("lastUpd", lastDateResultItem);

                                    result.addValue("wuInfo", updateData);
                                }
                                // A search that returned no measurement values at all scores 15
                                // points with the wuNoData marker.
                                if (wResult.MeasurementValues.Values.Count == 0)
                                {
                                    points = 15;
                                    result.addValue("wuNoData", new ResultValue(ResultState.ERROR));
                                    builder.AppendLine("--ERROR: Update information not available!");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        points = 15;
                        log4.Error("PC Agent  - in windows update check", e);
                        builder.AppendLine("--ERROR: Windows update information could not be obtained");
                        result.addValue("wuNoData", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                    points = normalizePoints(points);
                    // This check compares with greater-or-equal, unlike the others, so points
                    // exactly equal to criticalValue already count as ERROR.
                    if (points >= comparePoints)
                    {
                        result.State = ResultState.ERROR;
                        pcPointsTable = new ResultValue(ResultState.ERROR);
                    }
                    else
                    {
                        pcPointsTable = new ResultValue(ResultState.WARNING);
                    }
                    pcPointsTable.addValue("resultOfCheck", points);

                    oldMessage.AppendLine("-Windows Update Health, " + points.ToString() + " Points");
                    oldCheckMessage.AppendLine("-Windows Update Health, " + points.ToString() + " Points");
                    oldCheckMessage.AppendLine("------------------------------------------------------");
                    oldCheckMessage.AppendLine(builder.ToString());
                    result.MeasurementValues.setValue("Windows Update Health", points);
                    totalPCPoints += points;

                    result.addValue("wuOverview", pcPointsTable);
                    pcPointsTable.addValue("checkName", "Windows Update");
                    result.addValue("pcPointsTable", pcPointsTable);
                }
            }
            return result;
        }

        /// <summary>
        /// Scores battery wear on a straight line from 0 % worn up to a priority-dependent level
        /// that gives 15 points. Without battery information the check returns at once, with no
        /// text and without being counted.
        /// </summary>
        private Result testBatteryHealth(double prioBat, double comparePoints, Result result)
        {
            if (prioBat != -1)
            {
                double points = 0;
                ResultValue pcPointsTable = null;
                StringBuilder builder = new StringBuilder();
                try
                {
                    Result batResult = new Result("", 1, "");
                    // The helper gets the value 40, and each battery's ID and remaining life are
                    // read from data.batInfo.
                    batResult = batHealth.getBatteryHealth(40, batResult);
                    JObject myObj = (JObject)batResult.toJson()["data"];
                    JArray batInfo = (JArray)myObj["batInfo"];
                    // A missing batInfo array skips the check entirely, so desktop machines are
                    // not scored for batteries.
                    if (batInfo == null)
                    {
                        //no bat or battery not in use at the moment
                        log4.Debug("skipped bat");
                        return result;
                    }
                    // Each battery adds its points to the running total, which is clamped after
                    // each addition.
                    foreach (JObject item in batInfo)
                    {
                        string battID = ((JValue)item["battID"]).Value.ToString();
                        double battLife = double.Parse(((JValue)item["battLife"]).Value.ToString());
                        // battLife is the remaining capacity in percent, so the worn percentage is
                        // 100 minus the remaining life.
                        double realValue = 100 - battLife;

                        //cubic

                        int startVal = 0;
                        // Priority 1 reaches 15 points at 60 % worn, 0.5 at 75 % and 0.25 at 90 %.
                        // Example with priority 0.5 and one battery at 40 % life: 60 % worn scores
                        // 15 × 60 / 75 = 12.0 points.
                        int endVal = 75;
                        if (prioBat == 1)
                        {
                            endVal = 60;
                        }
                        if (prioBat == 0.5)
                        {
                            endVal = 75;
                        }
                        if (prioBat == 0.25)
                        {
                            endVal = 90;
                        }
                        double maxStepwise = getCubicGrowthRate(startVal, endVal);

                        // Adding, rather than taking a maximum, means the score of a second
                        // battery is added to the first before the clamp to 15.
                        points += getCubicPoints(realValue, maxStepwise, startVal);

                        points = normalizePoints(points);
                        ResultValue battData = null;
                        if (points > comparePoints)
                        {
                            result.State = ResultState.ERROR;
                            battData = new ResultValue(ResultState.ERROR);
                            builder.AppendLine("--ERROR: Battery ( " + battID + " ) Life is " + battLife.ToString() + " %");
                        }
                        else
                        {
                            battData = new ResultValue(ResultState.WARNING);
                            builder.AppendLine("--OK: Battery ( " + battID + " ) Life is " + battLife.ToString() + " %");
                        }

                        if (isProVersion)
                        {
                            result.MeasurementValues.setValue("Battery life (" + battID + ") in % ", battLife);
                        }

                        battData.addValue("battID", battID);
                        battData.addValue("life", battLife.ToString());
                        result.addValue("batInfo", battData);
                    }
                }
                catch (Exception e)
                {
                    points = 15;
                    log4.Error("PC Agent  - in battery check", e);
                    builder.AppendLine("--ERROR: Battery information could not be obtained");
                    result.addValue("battNoData", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                }
                // The table state is set after the try block, so it also covers the exception
                // path, where the points are 15.
                if (points > comparePoints)
                {
                    result.State = ResultState.ERROR;
                    pcPointsTable = new ResultValue(ResultState.ERROR);
                }
                else
                {
                    pcPointsTable = new ResultValue(ResultState.WARNING);
                }
                oldMessage.AppendLine("-Battery Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("-Battery Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("------------------------------------------------------");
                oldCheckMessage.AppendLine(builder.ToString());
                result.MeasurementValues.setValue("Battery Health", points);
                oldCheckMessage.AppendLine("");
                pcPointsTable.addValue("resultOfCheck", points);

                result.addValue("battOverview", pcPointsTable);
                totalPCPoints += points;
                // The check is counted only at this point, which is reached once battery
                // information was present or an exception occurred.
                checksDone += 1;
                pcPointsTable.addValue("checkName", "Battery");
                result.addValue("pcPointsTable", pcPointsTable);
            }
            return result;
        }

        /// <summary>
        /// Scores the number of bluescreens in the last 24 hours on a straight line up to a
        /// priority-dependent count that gives 15 points. The date of the last bluescreen is added
        /// when the helper reports it.
        /// </summary>
        private Result testBluescreenHealth(double prioBlue, double comparePoints, Result result)
        {
            if (prioBlue != -1)
            {
                double points = 0;
                ResultValue pcPointsTable = null;
                StringBuilder builder = new StringBuilder();
                try
                {
                    Result blueResult = new Result("", 1, "");
                    // The helper is called with the arguments 1 and 2, and the summary is read
                    // from data.blueSum[0]. A missing array throws into the catch, which scores 15
                    // points.
                    blueResult = blueHealth.getBlueScreenOverview(1, 2, blueResult);

                    // Casting the first array element directly means an empty blueSum array also
                    // throws into the catch.
                    JObject myObj = (JObject)(((JArray)((JObject)blueResult.toJson()["data"])["blueSum"])[0]);
                    if (myObj != null)
                    {
                        // countDay is the number of bluescreens in the last 24 hours, parsed from
                        // text.
                        int countDay = int.Parse(((JValue)myObj["countDay"]).Value.ToString());

                        int startVal = 0;
                        // Priority 1 reaches 15 points at 1 bluescreen, 0.5 at 2 and 0.25 at 5;
                        // other values keep 2. Example: one bluescreen scores 15, 7.5 or 3.0
                        // points under these three priorities.
                        int endVal = 2;
                        if (prioBlue == 0.25)
                        {
                            endVal = 5;
                        }
                        if (prioBlue == 0.5)
                        {
                            endVal = 2;
                        }
                        if (prioBlue == 1)
                        {
                            endVal = 1;
                        }

                        double maxStepwise = getCubicGrowthRate(startVal, endVal);

                        points += getCubicPoints(countDay, maxStepwise, startVal);

                        points = normalizePoints(points);

                        ResultValue blueData = null;
                        if (points > comparePoints)
                        {
                            result.State = ResultState.ERROR;
                            blueData = new ResultValue(ResultState.ERROR);
                            builder.AppendLine("--ERROR: " + countDay.ToString() + " bluescreens detected in the last 24 hours");
                        }
                        else
                        {
                            blueData = new ResultValue(ResultState.WARNING);
                            builder.AppendLine("--OK: " + countDay.ToString() + " bluescreens detected in the last 24 hours");
                        }

                        blueData.addValue("count", countDay);

                        string lastOccurrence = string.Empty;

                        try
                        {
                            lastOccurrence = ((JValue)myObj["lastBlue"]).Value.ToString();
                        }
                        catch (Exception)
                        {
                        }
                        // The date is reported only when the helper supplied a non-empty lastBlue
                        // value.
                        if (lastOccurrence != string.Empty)
                        {
                            blueData.addValue("date", lastOccurrence);
                            builder.AppendLine("--Last bluescreen from " + lastOccurrence);
                        }

                        result.addValue("blueInfo", blueData);
                    }
                    else
                    {
                        log4.Debug("PC Sensor, skipped bluescreen check");
                    }
                }
                catch (Exception e)
                {
                    points = 15;
                    log4.Debug("PC Sensor, in bluescreen check", e);
                    builder.AppendLine("--ERROR: Bluescreen information could not be obtained");
                    result.addValue("blueNoData", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                }
                if (points > comparePoints)
                {
                    result.State = ResultState.ERROR;
                    pcPointsTable = new ResultValue(ResultState.ERROR);
                }
                else
                {
                    pcPointsTable = new ResultValue(ResultState.WARNING);
                }
                oldMessage.AppendLine("-Bluescreen Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("-Bluescreen Health, " + points.ToString() + " Points");
                oldCheckMessage.AppendLine("------------------------------------------------------");
                oldCheckMessage.AppendLine(builder.ToString());
                oldCheckMessage.AppendLine("");
                result.MeasurementValues.setValue("Bluescreen Health", points);
                pcPointsTable.addValue("resultOfCheck", points);
                totalPCPoints += points;
                // The check is counted at the end, after the try and the threshold test, so it
                // counts whether or not data was read.
                checksDone += 1;

                result.addValue("blueOverview", pcPointsTable);
                pcPointsTable.addValue("checkName", "Bluescreen");
                result.addValue("pcPointsTable", pcPointsTable);
            }
            return result;
        }

        #endregion Hardware

        #region PC Health Additional Info

        /// <summary>
        /// Callback for EnumPageFiles, which calls it once per page file. Returning true keeps the
        /// enumeration going. A repeated file name would make Add throw inside the callback.
        /// </summary>
        public bool EnumCallback(IntPtr context, ref ENUM_PAGE_FILE_INFORMATION pageFileInfo, string lpFileName)
        {
            pageFiles.Add(lpFileName, pageFileInfo);
            return true;
        }

        /// <summary>
        /// Runs on its own thread and signals resetEvent after ten seconds. This releases the wait
        /// in displayAdditionalInformation at the latest at that point.
        /// </summary>
        private void waitForPageFiles()
        {
            Thread.Sleep(10 * 1000);
            resetEvent.Set();
        }

        /// <summary>
        /// Collects unscored system information into the result and the message: CPU spikes, RAM
        /// usage, network traffic, the current session user, the serial number, page files, the
        /// last logins, boot duration, and application hangs and errors over recent days. Any
        /// exception ends the collection early; values added before it remain in the result.
        /// </summary>
        private Result displayAdditionalInformation(int interval, Result result)
        {
            try
            {
                Result cpuReportRes = new Result("", 1, "");
                // The CPU helper is called with the run interval. The spike count is read from
                // data.spikeCount[0].cnt when that array is present.
                cpuReportRes = cpuInfo.getCPUHealth(90, true, cpuReportRes, interval, true, true);
                JArray spikes = (JArray)cpuReportRes.toJson()["data"]["spikeCount"];

                ResultValue sysInfo = new ResultValue(ResultState.NORMAL);

                if (spikes != null)
                {
                    // A parsed count of 0 is reported as 1.
                    int spikeCount = int.Parse(spikes[0]["cnt"].ToString());

                    if (spikeCount == 0)
                    {
                        spikeCount = 1;
                    }

                    sysInfo.addValue("cpuSpikes", spikeCount);
                }

                // RAM usage is reported as the percentage given by SystemInfo.
                double ramUsage = SystemInfo.getCurrentRamUsageInfo().Percentage;
                sysInfo.addValue("ramUsage", ramUsage);

                #region network usage per minute

                // The first call only creates and starts the 60-second timer, so network usage
                // appears from the second run onward. Each later call stops the timer, reports the
                // megabytes summed since the previous call, resets the sums and restarts the
                // timer.
                if (networkTimer == null)
                {
                    log4.Debug("created new timer");
                    networkTimer = new System.Timers.Timer(((double)60000) * 1);
                    networkTimer.Elapsed += NetworkTimer_Elapsed;

                    networkTimer.Start();
                }
                else
                {
                    // The timer ticks on a thread-pool thread and writes the same usage fields
                    // that are read here. Stopping the timer first keeps new ticks from adding to
                    // the values while they are reported.
                    networkTimer.Stop();
                    log4.Debug("network timer stopped.. values are: " + usageMBReceived.ToString() + "||" + usageMBSend.ToString());
                    if (usageMBReceived != -1 && usageMBSend != -1)
                    {
                        usageMBReceived = Math.Round(usageMBReceived, 2);
                        usageMBSend = Math.Round(usageMBSend, 2);
                        sysInfo.addValue("usageRecMB", usageMBReceived);
                        sysInfo.addValue("usageSendMB", usageMBSend);
                    }
                    usageMBSend = -1;
                    usageMBReceived = -1;
                    networkTimer.Start();
                }

                #endregion network usage per minute

                #region last logon user

                try
                {
                    // Local sessions are read through the Cassia library. A failed read is retried
                    // once after 20 seconds.
                    Cassia.ITerminalServicesManager manager = new Cassia.TerminalServicesManager();
                    using (Cassia.ITerminalServer server = manager.GetLocalServer())
                    {
                        server.Open();
                        List<Cassia.ITerminalServicesSession> sessions = null;
                        try
                        {
                            // If both attempts fail, sessions stays null. The loop below then
                            // throws, and the outer catch skips the session block without output.
                            sessions = (List<Cassia.ITerminalServicesSession>)server.GetSessions();
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(20 * 1000);
                            try
                            {
                                sessions = (List<Cassia.ITerminalServicesSession>)server.GetSessions();
                            }
                            catch (Exception)
                            {
                            }
                        }

                        oldMessage.AppendLine();
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Currently logged in user");
                        oldMessage.AppendLine("------------------------------------------------------");
                        // Every session with a user account is written. With several such
                        // sessions, each one adds its own name and time.
                        foreach (var session in sessions)
                        {
                            try
                            {
                                if (session.UserAccount != null)
                                {
                                    sysInfo.addValue("lastLogonUser", session.UserName);
                                    sysInfo.addValue("lastLogonUserTime", session.LoginTime.ToString());
                                    oldMessage.AppendLine("-- Last Logon User: " + session.UserName);
                                    oldMessage.AppendLine("-- Last Logon Time: " + session.LoginTime.ToString());
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                #endregion last logon user

                try
                {
                    // The third element returned by detectSystemManufacturer is reported as the
                    // serial number. A missing element or empty value is skipped.
                    string serial = SystemInfo.detectSystemManufacturer()[2];
                    if (!string.IsNullOrEmpty(serial))
                    {
                        sysInfo.addValue("serial", serial);
                    }
                }
                catch (Exception)
                {
                }

                result.addValue("sysInfo", sysInfo);

                // TotalPageFile is the commit limit, which is physical memory plus the page files.
                // The difference from physical memory is therefore the page file size. Example: 22
                // GiB limit minus 16 GiB RAM gives 6 GiB, reported as 6144 MB.
                MemoryStatusEx ms = default(MemoryStatusEx);
                GlobalMemoryStatusEx(ref ms);
                pageFiles.Clear();
                ResultValue pageInfo = new ResultValue(ResultState.NORMAL);
                // When the two values are equal there is no page file, and no pageFileInfo is
                // reported.
                if (ms.TotalPageFile != ms.TotalPhysicalMemory)
                {
                    ulong diff = ms.TotalPageFile - ms.TotalPhysicalMemory;
                    double totalPageMB = Math.Round((diff / 1024.0 / 1024.0), 0);
                    PerfomanceInfoData psInfo = new PerfomanceInfoData();
                    PsApiPerformanceInformation perfInfoData = new PsApiPerformanceInformation();
                    perfInfoData = new PsApiPerformanceInformation();
                    // GetPerformanceInfo reports commit values in pages, which are multiplied by
                    // PageSize. If the call fails, nothing about page files is added.
                    if (GetPerformanceInfo(ref perfInfoData, Marshal.SizeOf(perfInfoData)))
                    {
                        ulong pageSize = ulong.Parse(perfInfoData.PageSize.ToString());
                        // Free commit is (limit − total) × page size. Example: PageSize 4096 with
                        // CommitLimit 3,000,000 pages and CommitTotal 2,000,000 pages gives
                        // 4,096,000,000 bytes of free commit.
                        ulong freeCommit = ulong.Parse(perfInfoData.CommitLimit.ToString()) * pageSize - ulong.Parse(perfInfoData.CommitTotal.ToString()) * pageSize;
                        // Page file usage is the page file size minus the free commit, floored at
                        // 0. Example: 6 GiB (6,442,450,944 bytes) minus 4,096,000,000 gives
                        // 2,346,450,944 bytes, reported as 2238 MB.
                        ulong total = diff > freeCommit ? diff - freeCommit : 0;
                        // pageSizePeek reports CommitPeak minus CommitTotal, converted to MB.
                        ulong totalP = ulong.Parse(perfInfoData.CommitPeak.ToString()) * pageSize - ulong.Parse(perfInfoData.CommitTotal.ToString()) * pageSize;
                        double totalMb = Math.Round((total / 1024d / 1024d), 0);
                        double totalMbP = Math.Round((totalP / 1024d / 1024d), 0);
                        pageInfo.addValue("pageSizeTotMB", totalPageMB);
                        pageInfo.addValue("pageSizeUsageMB", totalMb);
                        pageInfo.addValue("pageSizePeek", totalMbP);
                        // The enumeration fills pageFiles through EnumCallback. The helper thread
                        // signals after ten seconds, and WaitOne gives up after at most ten
                        // seconds in any case.
                        EnumPageFiles(EnumCallback, System.IntPtr.Zero);
                        System.Threading.Thread workThread = new Thread(waitForPageFiles);
                        workThread.Start();
                        // Waiting up to ten seconds here lengthens every run that reaches page
                        // file reporting.
                        resetEvent.WaitOne(10 * 1000);
                        if (pageFiles.Count > 0)
                        {
                            foreach (var file in pageFiles)
                            {
                                double fTotal = -1;
                                double fUsed = -1;
                                double fPeak = -1;
                                // The per-file sizes are counts of pages held in pointer-sized
                                // fields, which is why they are read as 64-bit or 32-bit depending
                                // on the architecture. Example: 262,144 pages × 4096 bytes is
                                // reported as 1024 MB.
                                if (OSTools.getArchitecture() == 64)
                                {
                                    fTotal = Math.Round(file.Value.TotalSize.ToUInt64() * (double)pageSize / 1024.0 / 1024.0, 0);
                                    fUsed = Math.Round(file.Value.TotalInUse.ToUInt64() * (double)pageSize / 1024.0 / 1024.0, 0);
                                    fPeak = Math.Round(file.Value.PeakUsage.ToUInt64() * (double)pageSize / 1024.0 / 1024.0, 0);
                                }
                                else
                                {
                                    fTotal = Math.Round(file.Value.TotalSize.ToUInt32() * (double)pageSize / 1024.0 / 1024.0, 0);
                                    fUsed = Math.Round(file.Value.TotalInUse.ToUInt32() * (double)pageSize / 1024.0 / 1024.0, 0);
                                    fPeak = Math.Round(file.Value.PeakUsage.ToUInt32() * (double)pageSize / 1024.0 / 1024.0, 0);
                                }

                                QuaneVex.DataTypes.Agents.ResultValue pageFile = new QuaneVex.DataTypes.Agents.ResultValue(ResultState.NORMAL);
                                pageFile.addValue("filename", file.Key);
                                pageFile.addValue("peak", fPeak);
                                pageFile.addValue("used", fUsed);
                                pageFile.addValue("total", fTotal);
                                pageInfo.addValue("files", pageFile);
                            }
                        }
                        result.addValue("pageFileInfo", pageInfo);
                    }
                }

                // get login infos
                List<QuaneVex.Agents.Helpers.EventLog.EventData> logins = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Security", "Microsoft-Windows-Security-Auditing", new TimeSpan(5, 0, 0, 0), new List<EventLevel>(), new List<int>() { 4624 });

                // Logins from the Security log over the last 5 days, keyed by account name. The
                // first event seen for an account is kept, so both the kept logon time and the
                // order follow the order in which getEventEntries returns the events.
                Dictionary<string, LoggedOnUser> dict = new Dictionary<string, LoggedOnUser>();
                foreach (QuaneVex.Agents.Helpers.EventLog.EventData item in logins)
                {
                    LoggedOnUser user = new LoggedOnUser();
                    // Each event's XML is parsed into the account name, logon type and time, along
                    // with the event's write time.
                    user.parseLoggedOnUserData(item.XmlData, item.EventWritten);

                    // The lambda parameter reuses the name ignoreUsers but stands for one fragment
                    // at a time. An account is dropped as soon as any fragment occurs in its
                    // lower-cased name.
                    if (ignoreUsers.Any(ignoreUsers => user.AccountName.ToLower().Contains(ignoreUsers)))
                    {
                        log4.Debug("Ignoring " + user.AccountName.ToLower());
                        continue;
                    }

                    //only remote desktop and local interactive will be respected
                    if (user.LogonType == QuaneVex.Agents.Helpers.EventLog.LogonType.RemoteInteractive || user.LogonType == QuaneVex.Agents.Helpers.EventLog.LogonType.Interactive)
                    {
                        // Only local interactive and remote interactive logons are kept. Later
                        // events for an account already in the dictionary are ignored.
                        if (!dict.ContainsKey(user.AccountName))
                        {
                            dict.Add(user.AccountName, user);
                        }
                    }
                }

                int counter = 0;
                // The first five accounts in the dictionary's enumeration order are reported, and
                // each one also gets a line in the message.
                foreach (var user in dict)
                {
                    counter++;
                    if (counter <= 5)
                    {
                        ResultValue loginData = new ResultValue(ResultState.NORMAL);
                        loginData.addValue("name", user.Value.AccountName);
                        loginData.addValue("logonTime", user.Value.LogonTime.ToString());
                        result.addValue("top5LastUsers", loginData);
                        oldMessage.AppendLine("--Name: " + user.Value.AccountName + " , LogonTime: " + user.Value.LogonTime.ToString());
                    }
                }

                // Diagnostics-Performance events from the last 9 days, filtered to a fixed set of
                // event codes.
                List<QuaneVex.Agents.Helpers.EventLog.EventData> bootData = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Microsoft-Windows-Diagnostics-Performance/Operational", "Microsoft-Windows-Diagnostics-Performance", new TimeSpan(9, 0, 0, 0), new List<EventLevel>(), new List<int>() { 100, 101, 102, 103, 300, 351 });

                BootInformation bootInfo = null;
                List<BootBreaks> breaks = new List<BootBreaks>();

                // The first event creates bootInfo. Later events replace its data only when they
                // were written after the start time already parsed, so the newest boot wins.
                foreach (EventData item in bootData)
                {
                    //to make sure not to get the old boot information
                    if (bootInfo == null)
                    {
                        bootInfo = new BootInformation();
                        // Code 300 marks the boot information as resumed from standby. The flag is
                        // set only when that event is the first one seen.
                        if (item.EventCode == 300)
                        {
                            bootInfo.IsStandby = true;
                        }
                        bootInfo.parseBootDataFromEvent(item.XmlData);
                    }
                    else if (bootInfo.StartTime < item.EventWritten)
                    {
                        bootInfo.parseBootDataFromEvent(item.XmlData);
                    }

                    // Events with codes 101, 102, 103 and 351 are collected as boot delays, each
                    // parsed from its XML.
                    if (item.EventCode == 101 || item.EventCode == 102 || item.EventCode == 103 || item.EventCode == 351)
                    {
                        BootBreaks b = new BootBreaks();
                        b.parseBootBreak(item.XmlData);
                        breaks.Add(b);
                    }
                }

                // Without any boot events in the window, no boot section and no boot duration
                // measurement are written.
                if (bootInfo != null)
                {
                    ResultValue boot = new ResultValue(ResultState.NORMAL);
                    boot.addValue("durationInSeconds", bootInfo.DurationInSeconds);
                    if (bootInfo.IsStandby)
                    {
                        boot.addValue("isStandBy", 1);
                    }
                    // The boot duration is written as a measurement value as well, so it appears
                    // alongside the point scores.
                    result.MeasurementValues.setValue("Boot duration (secs)", bootInfo.DurationInSeconds);
                    int breakCounter = 0;
                    // The first five delays in event order are reported. Display and device names
                    // are added only when they are present.
                    foreach (BootBreaks item in breaks)
                    {
                        breakCounter++;
                        if (breakCounter <= 5)
                        {
                            ResultValue breakItem = new ResultValue(ResultState.NORMAL);
                            breakItem.addValue("name", item.Name);
                            if (!string.IsNullOrEmpty(item.DisplayName))
                            {
                                breakItem.addValue("displayName", item.DisplayName);
                            }
                            if (!string.IsNullOrEmpty(item.DeviceName))
                            {
                                breakItem.addValue("deviceName", item.DeviceName);
                            }
                            breakItem.addValue("durInSecs", item.StartTimeInSeconds);
                            boot.addValue("top5", breakItem);
                        }
                    }
                    result.addValue("bootInfo", boot);
                }

                // get app hang infos
                List<QuaneVex.Agents.Helpers.EventLog.EventData> appHangData = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", "Application Hang", new TimeSpan(9, 0, 0, 0));

                // get app error infos
                List<QuaneVex.Agents.Helpers.EventLog.EventData> appErrorData = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", "Application Error", new TimeSpan(9, 0, 0, 0));

                // Application hangs and errors from the last 9 days are grouped by application
                // name. A repeat only increments Count, so the path of the first event parsed is
                // kept.
                Dictionary<string, ProblemApp> appHangs = new Dictionary<string, ProblemApp>();
                Dictionary<string, ProblemApp> appErrors = new Dictionary<string, ProblemApp>();
                foreach (EventData item in appHangData)
                {
                    ProblemApp newApp = new ProblemApp();
                    // Each event's XML yields the application name and path, which serve as the
                    // grouping key and the reported path.
                    newApp.parseAppData(item.XmlData);

                    if (appHangs.ContainsKey(newApp.AppName))
                    {
                        appHangs[newApp.AppName].Count += 1;
                    }
                    else
                    {
                        appHangs.Add(newApp.AppName, newApp);
                    }
                }
                // A single entry collects both lists, under top5Hangs and top5Errors.
                ResultValue appHangInfo = new ResultValue(ResultState.NORMAL);
                List<KeyValuePair<string, ProblemApp>> myList = appHangs.ToList();
                myList.Sort((pair1, pair2) => pair1.Value.Count.CompareTo(pair2.Value.Count));
                int counter2 = 0;
                // The first five groups in the dictionary's enumeration order are reported, each
                // with its name, path and count.
                foreach (var item in appHangs)
                {
                    counter2++;
                    if (counter2 <= 5)
                    {
                        ResultValue hangItem = new ResultValue(ResultState.NORMAL);
                        hangItem.addValue("name", item.Key);
                        hangItem.addValue("path", item.Value.AppPath);
                        hangItem.addValue("count", item.Value.Count);

                        appHangInfo.addValue("top5Hangs", hangItem);
                    }
                }

                // Application errors are grouped in the same way as hangs, in a separate
                // dictionary.
                foreach (EventData item in appErrorData)
                {
                    ProblemApp newApp = new ProblemApp();
                    newApp.parseAppData(item.XmlData);

                    if (appErrors.ContainsKey(newApp.AppName))
                    {
                        appErrors[newApp.AppName].Count += 1;
                    }
                    else
                    {
                        appErrors.Add(newApp.AppName, newApp);
                    }
                }
                myList = appErrors.ToList();
                myList.Sort((pair1, pair2) => pair1.Value.Count.CompareTo(pair2.Value.Count));
                counter2 = 0;
                // As with hangs, the first five error groups in the dictionary's enumeration order
                // are reported.
                foreach (var item in appErrors)
                {
                    counter2++;
                    if (counter2 <= 5)
                    {
                        ResultValue errItem = new ResultValue(ResultState.NORMAL);
                        errItem.addValue("name", item.Key);
                        errItem.addValue("path", item.Value.AppPath);
                        errItem.addValue("count", item.Value.Count);

                        appHangInfo.addValue("top5Errors", errItem);
                    }
                }

                result.addValue("appProblemInfo", appHangInfo);
            }
            catch (Exception e)
            {
                // Failures here are only logged at debug level and never change the result state
                // or the score.
                log4.Debug("PC Agent - in additional information", e);
            }
            return result;
        }

        #endregion PC Health Additional Info

        /// <summary>
        /// Maps the logical drives of USB and removable disks (WMI DeviceID such as "E:") to their
        /// volume labels. A WMI failure is swallowed and yields an empty map, and no drive is
        /// skipped then. The drive space and drive health checks call this once per drive, so the
        /// WMI queries repeat for every drive.
        /// </summary>
        public Dictionary<string, string> getUSBDrives()
        {
            // USB devices are ignored
            Dictionary<string, string> driveInfos = new Dictionary<string, string>();

            List<USBDiskDrive> currentDrives = new List<USBDiskDrive>();
            try
            {
                currentDrives = GetAllDiskWithWMI();
            }
            catch (Exception)
            {
            }

            // An empty list simply yields an empty map.
            if (currentDrives.Any())
            {
                foreach (USBDiskDrive drive in currentDrives)
                {
                    driveInfos.Add(drive.Name, drive.VolumeLabel);
                }
            }

            return driveInfos;
        }

        /// <summary>
        /// Walks the WMI association chain from disk drives to partitions to logical disks for USB
        /// or removable disks. The matching logical disk is then queried again by name to read its
        /// space, size and label.
        /// </summary>
        private List<USBDiskDrive> GetAllDiskWithWMI()
        {
            List<USBDiskDrive> currentDrives = new List<USBDiskDrive>();
            ManagementObjectSearcher search = null;
            ManagementObjectCollection objects = null;
            ManagementObjectSearcher search2 = null;
            ManagementObjectCollection objects2 = null;
            ManagementObjectSearcher search3 = null;
            ManagementObjectCollection objects3 = null;
            ManagementObjectSearcher search4 = null;
            ManagementObjectCollection objects4 = null;
            try
            {
                // Only DeviceID, MediaType and InterfaceType are fetched, the three properties
                // used to filter and to fill each record.
                search = new ManagementObjectSearcher("select DeviceID, MediaType,InterfaceType from Win32_DiskDrive");
                objects = search.Get();
                foreach (ManagementObject disk in objects)
                {
                    // Both comparisons ignore case. A disk counts when its interface is "USB" or
                    // its media type is "Removable Media".
                    if (string.Compare(Convert.ToString(disk["InterfaceType"]), "USB", true) == 0 || string.Compare(Convert.ToString(disk["MediaType"]), "Removable Media", true) == 0)
                    {
                        //add drivelabel of removable and USB devices to list
                        search2 = new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskDrive.DeviceID='{0}'}} where AssocClass = Win32_DiskDriveToDiskPartition", disk["DeviceID"]));
                        objects2 = search2.Get();
                        foreach (ManagementObject part in objects2)
                        {
                            if (part != null)
                            {
                                // The partition's DeviceID is inserted into an associators query
                                // to find the logical disks on that partition.
                                search3 = new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskPartition.DeviceID='{0}'}} where AssocClass= Win32_LogicalDiskToPartition", part["DeviceID"]));
                                objects3 = search3.Get();
                                foreach (ManagementObject logdisk in objects3)
                                {
                                    if (logdisk != null)
                                    {
                                        // Querying Win32_LogicalDisk by name supplies Freespace,
                                        // Size and VolumeName. WMI returns Freespace and Size as
                                        // unsigned 64-bit values, which are stored as long.
                                        search4 = new ManagementObjectSearcher(string.Format("select * from Win32_LogicalDisk where Name='{0}'", logdisk["Name"]));
                                        objects4 = search4.Get();
                                        foreach (ManagementObject item in objects4)
                                        {
                                            if (item != null)
                                            {
                                                USBDiskDrive curDrv = new USBDiskDrive();
                                                // A null property, such as a missing volume name,
                                                // throws here. GetAllDiskWithWMI does not catch
                                                // this, so the caller's catch returns an empty map.
                                                curDrv.MediaType = disk["MediaType"].ToString();
                                                curDrv.Name = item["DeviceID"].ToString();
                                                ulong freeBytesSpace = (ulong)item["Freespace"];
                                                ulong bytesTotalSize = (ulong)item["Size"];
                                                curDrv.TotalFreeSpace = (long)freeBytesSpace;
                                                curDrv.TotalSize = (long)bytesTotalSize;
                                                curDrv.InterfaceType = disk["InterfaceType"].ToString();
                                                curDrv.VolumeLabel = item["VolumeName"].ToString();
                                                currentDrives.Add(curDrv);
                                                item.Dispose();
                                            }
                                        }

                                        // better save than in the middle..
                                        objects4 = null;
                                        search4 = null;

                                        logdisk.Dispose();
                                    }
                                }

                                part.Dispose();
                            }

                            // better save than in the middle..
                            search3 = null;
                            objects3 = null;
                        }

                        // better save than in the middle..
                        search2 = null;
                        objects2 = null;
                    }

                    disk.Dispose();
                }
            }
            finally
            {
                // The finally block disposes the outer searcher and collection, plus any inner
                // ones still referenced at the time of an exception. Inner objects that were set
                // to null earlier are left to garbage collection.
                if (objects != null)
                {
                    objects.Dispose();
                }

                if (search != null)
                {
                    search.Dispose();
                }

                if (search4 != null)
                {
                    search4.Dispose();
                }

                if (objects4 != null)
                {
                    objects4.Dispose();
                }

                if (objects3 != null)
                {
                    objects3.Dispose();
                }

                if (search3 != null)
                {
                    search3.Dispose();
                }

                if (objects2 != null)
                {
                    objects2.Dispose();
                }

                if (search2 != null)
                {
                    search2.Dispose();
                }
            }

            return currentDrives;
        }

        #region helper

        /// <summary>
        /// Patch management counts as present when any welraTo.* log file in the log folder was
        /// written in the last 7 days.
        /// </summary>
        private bool foundPatchManagement()
        {
            // A missing log folder or an access error is caught and treated as no patch
            // management.
            bool result = false;
            try
            {
                string rootPath = PathTools.getLogPath();
                DateTime latestFile = DateTime.MinValue;
                log4.Debug("LogPath: " + rootPath);
                // Only the newest LastWriteTime among the matching files matters. Example: a
                // newest file 3 days old switches the Windows Update check off, and one 8 days old
                // does not.
                string[] files = Directory.GetFiles(rootPath, "welraTo.*");
                foreach (string file in files)
                {
                    FileInfo fInfo = new FileInfo(file);
                    if (fInfo.LastWriteTime.CompareTo(latestFile) > 0)
                    {
                        latestFile = fInfo.LastWriteTime;
                    }
                }
                log4.Debug("LastChangeTime: " + rootPath + ": " + latestFile.ToString());
                // When no matching file exists, latestFile stays MinValue and the result stays
                // false.
                if (latestFile != DateTime.MinValue)
                {
                    if (latestFile.CompareTo(DateTime.Now.AddDays(-7)) > 0)
                    {
                        result = true;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("PCAgent, detect PM failed", e);
            }

            return result;
        }

        /// <summary>
        /// Reports antivirus management as present when the license file exists under the data
        /// folder. Any error counts as absent. A true result skips the antivirus check.
        /// </summary>
        private bool foundMAV()
        {
            bool result = false;
            try
            {
                // Only the presence of the file is checked, not its content or age.
                if (File.Exists(PathTools.getDataFolder("antivirusmanagement\\avlicense")))
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                log4.Debug("PCAgent, detect MAV failed", e);
            }

            return result;
        }

        #endregion helper

        /// <summary>
        /// Created on the first call to displayAdditionalInformation and then stopped and restarted
        /// on each later call. It stays null until that first call.
        /// </summary>
        private System.Timers.Timer networkTimer;
        /// <summary>
        /// Per-interface baseline keyed by NetworkInterface.Id, holding the last received and sent
        /// byte counters in that order.
        /// </summary>
        private Dictionary<string, long[]> lastNetworkBytes = new Dictionary<string, long[]>();

        /// <summary>
        /// Runs every 60 seconds on a thread-pool thread and adds each interface's traffic since
        /// its previous reading to the shared megabyte sums. The first reading of an interface only
        /// sets its baseline. All errors are swallowed, so a failed tick adds nothing.
        /// </summary>
        private void NetworkTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only interfaces that are up and are not loopback, tunnel or of unknown type
                    // are measured.
                    if (n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                                && n.NetworkInterfaceType != NetworkInterfaceType.Unknown)
                    {
                        log4.Debug("found network: " + n.Name);

                        foreach (GatewayIPAddressInformation q in n.GetIPProperties().GatewayAddresses)
                        {
                            if (q.Address.ToString() != "0.0.0.0")
                            {
                                log4.Debug("in network traffic check");
                                long[] lastBytes;
                                // The stored baseline is loaded into the scratch fields. An
                                // interface seen for the first time starts from 0.
                                if (lastNetworkBytes.TryGetValue(n.Id, out lastBytes))
                                {
                                    bytesReceived = lastBytes[0];
                                    bytesSend = lastBytes[1];
                                }
                                else
                                {
                                    bytesReceived = 0;
                                    bytesSend = 0;
                                }
                                // The first reading of each interface only stores its counters as
                                // a baseline.
                                if (bytesReceived == 0 || bytesSend == 0)
                                {
                                    // The IPv4 counters become the new baseline, and no traffic is
                                    // added on this tick.
                                    bytesReceived = n.GetIPv4Statistics().BytesReceived;
                                    bytesSend = n.GetIPv4Statistics().BytesSent;
                                    lastNetworkBytes[n.Id] = new long[] { bytesReceived, bytesSend };
                                }
                                else
                                {
                                    // The current counters are read fresh. Their difference from
                                    // the stored baseline is the traffic since the previous tick.
                                    long nRec = n.GetIPv4Statistics().BytesReceived;
                                    long nSent = n.GetIPv4Statistics().BytesSent;

                                    // When the new counter is lower than the stored one, the
                                    // difference is taken as if the counter had wrapped past
                                    // 4294967295. Example: stored 4,294,967,000 and new 500 gives
                                    // 500 − (−295) = 795 bytes.
                                    long cRec = nRec - bytesReceived;
                                    if (cRec < 0)
                                    {
                                        cRec = nRec - (bytesReceived - 4294967295);
                                    }

                                    long cSent = nSent - bytesSend;
                                    if (cSent < 0)
                                    {
                                        cSent = nSent - (bytesSend - 4294967295);
                                    }

                                    log4.Debug("Bytes Rec: " + cRec.ToString());
                                    log4.Debug("Bytes Send: " + cSent.ToString());

                                    // Only non-negative differences are added. The first addition
                                    // turns a -1 marker into 0 before summing.
                                    if (cRec >= 0 && cSent >= 0)
                                    {
                                        if (usageMBReceived == -1)
                                        {
                                            usageMBReceived = 0;
                                        }
                                        if (usageMBSend == -1)
                                        {
                                            usageMBSend = 0;
                                        }

                                        // Bytes are divided by 1024 twice. Example: 1,048,576
                                        // bytes add 1.0 MB.
                                        usageMBReceived += cRec / 1024.0 / 1024.0;
                                        usageMBSend += cSent / 1024.0 / 1024.0;

                                        log4.Debug("current usage " + usageMBReceived.ToString() + "," + usageMBSend.ToString());
                                    }

                                    // The counters are kept per interface, so each difference is
                                    // taken against the same interface's previous reading.
                                    bytesReceived = nRec;
                                    bytesSend = nSent;
                                    // The new counters replace the baseline, so the next tick
                                    // measures only the traffic after this one.
                                    lastNetworkBytes[n.Id] = new long[] { nRec, nSent };
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #region cubic growth funcs

        /// <summary>
        /// Clamps a score to the range 0 to 15 and rounds it to one decimal. Example: −2 becomes 0,
        /// 17.3 becomes 15 and 7.46 becomes 7.5.
        /// </summary>
        private double normalizePoints(double points)
        {
            if (points < 0)
            {
                points = 0;
            }
            if (points > 15)
            {
                points = 15;
            }

            // Math.Round with one digit uses its default midpoint rule, which rounds a tie to the
            // even digit.
            points = Math.Round(points, 1);

            return points;
        }

        /// <summary>
        /// Returns the cube root of 15 divided by the width of the range. getCubicPoints cubes it
        /// again, so only 15 / (end − start) matters. Example: 50 to 80 gives the cube root of 0.5,
        /// about 0.7937. A range of zero width would give an infinite rate.
        /// </summary>
        private double getCubicGrowthRate(double startPoint, double endPoint)
        {
            double maxPoints = 15;
            double pointOffset = endPoint - startPoint;
            double maxStepPow = maxPoints / pointOffset;
            // The cube root here and the cube in getCubicPoints cancel each other out.
            double maxStepwise = Math.Pow(maxStepPow, (1 / 3d));

            return maxStepwise;
        }

        // grows the points linearly with the cube of the growth rate
        public double getCubicPoints(double value, double growth, double startPoint)
        {
            // Equals 15 × (value − start) / (end − start), which is linear in the value: 0 at the
            // start point and 15 at the end point. Values below the start give negative points,
            // which normalizePoints clamps to 0.
            double points = Math.Pow(growth, 3) * (value - startPoint);

            return points;
        }

        #endregion cubic growth funcs

        /// <summary>
        /// Probes WMI once for the display description, the system model and manufacturer, and the
        /// BIOS manufacturer. The machine counts as a VM when any of these equals an entry in the
        /// fixed list. The verdict is cached in isVM, and a WMI failure is cached as false.
        /// </summary>
        public bool isVMTest()
        {
            if (isVM == null)
            {
                // Matching is exact and case-sensitive on the whole string. Example: a model of
                // "Virtual Machine" matches, while any longer or differently cased model text does
                // not.
                List<string> vmModels = new List<string>() { "Hyper-V", "VMware", "Microsoft Virtual Machine", "VMware, Inc.", "VMware Virtual Platform", "Microsoft Hyper-V Video", "Virtual Machine" };
                try
                {
                    // With several display configurations, the description of the last one read is
                    // used.
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DisplayConfiguration");

                    string gfxDesc = string.Empty;

                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        foreach (PropertyData data in queryObj.Properties)
                        {
                            if (data.Name == "Description")
                            {
                                gfxDesc = data.Value.ToString();
                            }
                        }
                    }
                    try
                    {
                        searcher.Dispose();
                    }
                    catch
                    {
                    }

                    // Model and manufacturer both come from Win32_ComputerSystem. A null property
                    // value throws, and the catch below then records false.
                    searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");

                    string model = string.Empty;
                    string manu = string.Empty;

                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        foreach (PropertyData data in queryObj.Properties)
                        {
                            if (data.Name == "Model")
                            {
                                model = data.Value.ToString();
                            }
                            if (data.Name == "Manufacturer")
                            {
                                manu = data.Value.ToString();
                            }
                        }
                    }
                    try
                    {
                        searcher.Dispose();
                    }
                    catch
                    {
                    }

                    // The BIOS manufacturer is a separate signal, compared against the same list.
                    searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS");

                    string biosMan = string.Empty;

                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        foreach (PropertyData data in queryObj.Properties)
                        {
                            if (data.Name == "Manufacturer")
                            {
                                biosMan = data.Value.ToString();
                            }
                        }
                    }
                    try
                    {
                        searcher.Dispose();
                    }
                    catch
                    {
                    }

                    // Any single matching value is enough to count the machine as a VM.
                    if (
                        vmModels.Contains(gfxDesc)
                        || vmModels.Contains(model)
                        || vmModels.Contains(manu)
                        || vmModels.Contains(biosMan)
                        )
                    {
                        log4.Debug("GFX: " + gfxDesc + "| MODEL: " + model + "| Manufacturer: " + manu + "| BIOS-Manufacturer: " + biosMan + " detected, seems to be a VM");
                        isVM = true;
                        return true;
                    }
                    else
                    {
                        log4.Debug("GFX: " + gfxDesc + "| MODEL: " + model + "| Manufacturer: " + manu + "| BIOS-Manufacturer: " + biosMan + " detected, seems NOT to be a VM");
                        isVM = false;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // A failed probe is cached as false for the life of the instance, so the CPU
                    // temperature and SMART checks then run as on real hardware.
                    log4.Error("WMI access to check BIOS, System and GFX configuration not available, not sure if vm or not ", e);
                    isVM = false;
                    return false;
                }
            }
            else
            {
                // Later calls only log and return the cached verdict, without querying WMI again.
                if (isVM.Value)
                {
                    log4.Debug("Using previous detection, seems to be a VM");
                    return true;
                }
                else
                {
                    log4.Debug("Using previous detection, seems NOT to be a VM");
                    return false;
                }
            }
        }
    }
}
