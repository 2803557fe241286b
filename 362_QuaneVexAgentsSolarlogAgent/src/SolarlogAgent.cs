/*
 * Checks a remote history file over FTP and turns its newest entries into a result. The agent's
 * execute reads host, user, password, port, directory and a day limit from its parameters and
 * passes them to one SolarLogFuncs instance, whose fields keep the last check time and a
 * checked-today flag between calls. getSolarLog connects and finds the remote file's modified
 * date. It downloads the file into a local folder at most about once a day and parses the first
 * two lines with SolarLogEntry into per-inverter SolarValue entries. It then compares the newest
 * date with the day limit. The last check time is saved to a SensorDB and read back at the start
 * of the next call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;
using FluentFTP;
using System.Threading;
using System.Linq;
using System.Net.Sockets;

using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.Sensor;

namespace QuaneVex.Agents.SolarlogAgent
{
    [Agent("SolarlogAgent", "BFF9C4BE-47AA-425D-B189-9BE47DA038BF",true, Author = "Example Author", Version = "1.0.511.0", CreateDate = "07.05.2015", Category = "Network")]
    public class SolarlogAgent:GenericAgent
    {
        
        /// <summary>
        /// Created once per agent instance, so its checked-today flag and last check time carry
        /// over between execute calls on this instance.
        /// </summary>
        private SolarLogFuncs funcs = new SolarLogFuncs();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SolarlogAgent));
        /// <summary>
        /// The finally block adds a summary value holding result.State on every return path, the
        /// error path included; result is a reference, so the returned object carries it.
        /// </summary>
        public override Result execute()
        {
            var result = new Result("main",100,Guid);
            try
            {
            string host = string.Empty;
            string username= string.Empty;
            string password =string.Empty;
            // Stays 21 when no port parameter is given; a present but non-numeric port makes
            // TryParse set it to 0.
            int port = 21;
            // Days the newest history entry may lag behind now before the check fails, compared
            // with a strict greater-than in getSolarLog.
            double maxDays = 3;
            string dict = string.Empty;
            SensorDB db = new SensorDB(GetType().Name, Guid);
            // Any exception while reading parameters is ignored, leaving the empty strings and
            // defaults set above for the FTP call.
            try
            {
                host = Parameter["host"];
                username = Parameter["user"];
                password = Parameter["password"];
                if (!isParameterEmpty("port"))
                {
                    int.TryParse(Parameter["port"], out port);
                }
                if (!isParameterEmpty("dict"))
                {
                    dict = Parameter["dict"];
                }
                if (!isParameterEmpty("maxDays")) {
                    var temp = Parameter["maxDays"];
                    // A comma is swapped for a dot before parsing with the invariant culture,
                    // whatever the thread culture. If parsing fails, TryParse
                    // leaves maxDays at 0, not 3.
                    if (temp.Contains(",")) {
                        temp = temp.Replace(",", ".");
                    }
                    double.TryParse(temp, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDays);
                }
            }
            catch (Exception)
            {
            }
            // getSolarLog fills and returns the same Result and turns its own failures into result
            // values, so only errors outside it reach the catch below.
            result = funcs.getSolarLog(host,username,password,port,dict,maxDays,Guid,db,result);
            return result;
        }
            catch (Exception e) {
                log4.Error("SolarLog, init", e);
                result.Message = "An unknown error occured during the initialisation of our SolarLog check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                return result;
            } finally {
                result.addValue("summary", new ResultValue(result.State));
            }
        }
        /// <summary>
        /// True when any of host, user or password is empty.
        /// </summary>
        private bool no_arguments()
        {
            return (isParameterEmpty("host") ||
                    isParameterEmpty("user") ||
                    isParameterEmpty("password"));
        }
    }

    /// <summary>
    /// Runs the FTP check. checkedForToday and lastCheck persist across getSolarLog calls on this
    /// instance, and both the 10:00 download rule and the once-a-day reset depend on them.
    /// </summary>
    class SolarLogFuncs {
        private const String HISTORY_FILE = "days_hist.js";
        /// <summary>
        /// Local cache folder under the common application data folder; each copy is named by agent
        /// id plus the history file name, so agents sharing the folder keep separate copies.
        /// </summary>
        private readonly String solarDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3\\SolarLog");
        /// <summary>
        /// Set when a download starts and cleared after a call once lastCheck falls on a different
        /// day of the month than now.
        /// </summary>
        private bool checkedForToday = false;
        /// <summary>
        /// MinValue means no check has been recorded yet, and then the day reset after the FTP work
        /// is skipped.
        /// </summary>
        private DateTime lastCheck = DateTime.MinValue;
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SolarlogAgent));
        /// <summary>
        /// Returns the passed result with its state, values and a text report in Message. Any
        /// unexpected exception sets Error and adds unknownErr, and the flag reset and database
        /// save still run afterwards.
        /// </summary>
        public Result getSolarLog(String host, String username, String password, int port, String directory, double maxDays,String agentId, SensorDB db,Result result) {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SolarLog Overview");
            builder.AppendLine("--------------------------------------------------------");
            FtpClient client = null;
            try {
                if (result.MeasurementValues == null) {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.None);
                }
                try {
                    if (db != null) {
                        // Restores the last check time saved by an earlier call; it is written
                        // with ToString and read back with DateTime.Parse, both in the current
                        // culture, and a failed parse is ignored.
                        var value = db.readFromDB("LastCheck");
                        log4.Debug("Last Check RAW: " + value);
                        if (!string.IsNullOrEmpty(value))
                        {
                            lastCheck = DateTime.Parse(value);
                        }

                    }
                }
                catch (Exception) { }
            // Runs before the download decision, so an empty or stale cached copy deleted here
            // counts as missing and is downloaded again.
            cleanOldFiles();
            client = new FtpClient(host, port, username, password);
                client.DataConnectionType = FtpDataConnectionType.AutoPassive;
            // One retry after 20 seconds. If the second attempt also fails, connErr is added and
            // the state set to Error, and IsConnected below stays false.
            try {
                client.Connect();
                } catch (Exception) {
                    System.Threading.Thread.Sleep(20000);
                    try {
                        client.Connect();

                    }
                    catch (Exception ex) {
                    log4.Error("Solarlog, ftp conn",ex);
                    ResultValue error = new ResultValue(ResultState.Error);
                    error.addValue("msg", ex.Message);
                    result.addValue("connErr", error);
                    builder.AppendLine("--Could not connect to ftp server, Reason: " + ex.Message);
                    result.State = ResultState.Error;
                }
            }
            if(client.IsConnected) {
                // A connect error or any earlier Error state skips the whole file check.
                if (result.State == ResultState.Ok) {
                    DateTime mod = DateTime.MinValue;
                        checkForSEDir();
                        try
                        {
                            // Lists the file path itself and takes the first entry's modified
                            // time; an empty listing or any error falls through to the slower
                            // lookup below after a 15 second wait.
                            mod = client.GetListing(directory + "//" + HISTORY_FILE)[0].Modified;

                        }
                        catch (Exception)
                        {
                            System.Threading.Thread.Sleep(15000);
                            try
                            {
                                var remoteHistoryPath = BuildRemoteFtpPath(directory, HISTORY_FILE);
                                var objectInfo = client.GetObjectInfo(remoteHistoryPath);
                                log4.Debug("GetObjectInfo returned: " + (objectInfo == null ? "null" : "Name=" + objectInfo.Name + ", FullName=" + objectInfo.FullName + ", Modified=" + objectInfo.Modified));

                                // When GetObjectInfo finds nothing, the directory (or the root
                                // when none is given) is listed and the file is matched by name
                                // ignoring case. If that also finds nothing, objectInfo stays null
                                // and reading Modified throws into the catch that reports
                                // noFileFnd.
                                if (objectInfo == null)
                                {
                                    var listingPath = string.IsNullOrEmpty(directory) ? "/" : directory;
                                    var items = client.GetListing(listingPath);

                                    if (items != null)
                                    {
                                        objectInfo = items
                                            .FirstOrDefault(item => item != null && item.Type == FtpFileSystemObjectType.File && string.Equals(item.Name, HISTORY_FILE, StringComparison.OrdinalIgnoreCase));
                                    }
                                }

                                mod = objectInfo.Modified;
                                log4.Debug("Resolved history modified date: " + mod.ToString());
                            }
                            catch (Exception e)
                            {
                                log4.Debug("Solarlog, directory " + directory,e);
                                result.addValue("noFileFnd", new ResultValue(ResultState.Error));

                                result.State = ResultState.Error;
                                builder.AppendLine("--No history files found! Please make sure that solarlog is used on this server and you have chosen the right directory!");
                            }
                        }
                        if (result.State == ResultState.Ok) {
                            DateTime now = DateTime.Now;
                            // Parses to 10:00 on the current date, so the first run after ten each
                            // day may refresh the cached copy.
                            DateTime checkTime = DateTime.Parse("10:00");
                            string localDownloadPath = Path.Combine(solarDir, agentId + HISTORY_FILE);

                            log4.Debug("Searching for: " + localDownloadPath);
                            log4.Debug("currentTime: " + now.ToString());
                            log4.Debug("checkTime: " + checkTime.ToString());
                            log4.Debug("checked today: " + checkedForToday.ToString());
                            // Example: at 11:00 with checkedForToday false the download is
                            // considered; at 09:00 it is considered only when no local copy
                            // exists.
                            if ((now > checkTime && !checkedForToday) || !File.Exists(localDownloadPath)) {
                                log4.Debug("File(" + localDownloadPath + ") Exists: " + File.Exists(localDownloadPath).ToString());
                                bool startDownload = true;
                                // A local copy written less than 24 hours ago blocks the download
                                // even after 10:00, and checkedForToday and lastCheck are then
                                // left unchanged.
                                if (File.Exists(localDownloadPath)) {
                                    var lastModified = File.GetLastWriteTime(localDownloadPath);
                                    if ((DateTime.Now - lastModified).TotalHours < 24) {
                                        startDownload = false;
                                    }
                                }
                                if (startDownload) {
                                    // Set before the transfer, so a failed download still counts
                                    // as today's check.
                                    checkedForToday = true;
                                    lastCheck = DateTime.Now;
                                    var remoteHistoryPath = BuildRemoteFtpPath(directory, HISTORY_FILE);
                                    log4.Debug("Downloading history file from: " + remoteHistoryPath + " to: " + localDownloadPath);
                                    try
                                    {
                                        // Overwrites the cached copy; one retry follows after 20
                                        // seconds, and a second failure goes to the outer catch as
                                        // unknownErr.
                                        client.DownloadFile(localDownloadPath, remoteHistoryPath, FtpLocalExists.Overwrite);

                                    }
                                   catch(Exception e)
                                    {
                                        log4.Debug("Download Target file failed", e);
                                        System.Threading.Thread.Sleep(20000);
                                        client.DownloadFile(localDownloadPath, remoteHistoryPath, FtpLocalExists.Overwrite);
                                    }

                            }
                        }
                            string first = String.Empty;
                            string second = string.Empty;
                            // FileShare.ReadWrite lets the file be read while another handle
                            // writes to it. Only two lines are read: the first supplies the date
                            // and current values, the second the day-before values.
                            using (StreamReader sr = new StreamReader(File.Open(localDownloadPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                            {
                                first = sr.ReadLine();
                                try {
                                second = sr.ReadLine();
                                    }
                                catch (Exception) {
                                }
                        }
                        // Without a second line ValuesBefore stays empty, so no inverter gets
                        // day-before figures below. An empty file leaves first null, and parsing
                        // then throws into the outer catch.
                        SolarLogEntry entry = null;
                        if (!String.IsNullOrEmpty(second)) {
                            entry = new SolarLogEntry(first, second);
                        } else {
                            entry = new SolarLogEntry(first);
                        }
                        // Example: an entry dated 3.5 days ago with maxDays 3 gives diff 3.5 > 3
                        // and sets Error, while an entry exactly 3 days old passes.
                        double diff = (DateTime.Now - entry.Date).TotalDays;
                        builder.AppendLine("--Last download and check: " + lastCheck.ToLocalTime().ToString());
                        builder.AppendLine("--History file date: " + mod.ToLocalTime().ToString());
                            ResultValue trackingValue = null;
                        if (diff > maxDays) {
                                trackingValue = new ResultValue(ResultState.Error);
                            builder.AppendLine("--ERROR: last recorded date in history is " + entry.Date.ToShortDateString());
                            result.State = ResultState.Error;
                        } else {
                                trackingValue = new ResultValue(ResultState.Ok);
                            builder.AppendLine("--OK: last recorded date in history is " + entry.Date.ToShortDateString());
                        }
                            trackingValue.addValue("histDat", mod.ToLocalTime().ToString());
                            trackingValue.addValue("recDat", entry.Date.ToShortDateString());
                            trackingValue.addValue("last",lastCheck.ToLocalTime().ToString());
                            result.addValue("logInfo", trackingValue);
                        builder.AppendLine();
                        builder.AppendLine("Solar Inverters");
                        builder.AppendLine("---------------------------------------------");
                        int counter = 1;
                        // counter numbers the inverters for the report in enumeration order, while
                        // day-before figures are matched by val.Key, the field position in the
                        // line.
                        foreach (var val in entry.Values) {
                                var invValue = new ResultValue(ResultState.None);
                                
                            builder.AppendLine("---WP/Inv " + counter.ToString());
                            builder.AppendLine("------Yield:   " + val.Value.Yield.ToString() + " kWh");
                            if (entry.ValuesBefore.ContainsKey(val.Key)) {
                                double yieldBefore = entry.ValuesBefore[val.Key].Yield;
                                // The change is a percentage of the day before, so 4 kWh now
                                // against 2 the day before gives 2/2*100 = 100. A day before
                                // with zero yield gives 0.
                                double change = yieldBefore == 0 ? 0 : Math.Round((val.Value.Yield - yieldBefore) / yieldBefore * 100, 1);
                                double maxBefore = entry.ValuesBefore[val.Key].MaximumValue;
                                // Uses the same formula as the yield change, so 3000 W against
                                // 1000 W gives 2000/1000*100 = 200. A zero maximum the day before gives 0.
                                double maxChange = maxBefore == 0 ? 0 : Math.Round((val.Value.MaximumValue - maxBefore) / maxBefore * 100, 1);

                                builder.AppendLine("---------Yield (day before):   " + yieldBefore.ToString() + " kWh ( " + change.ToString() + "% )");
                                builder.AppendLine("------Max Val: " + val.Value.MaximumValue.ToString() + " W");
                                builder.AppendLine("---------Max Val (day before): " + maxBefore.ToString() + " W ( " + maxChange.ToString() + "% )");
                                    invValue.addValue("yieldBef", yieldBefore);
                                    invValue.addValue("yieldDiff", change);
                                    invValue.addValue("maxBef", maxBefore);
                                    invValue.addValue("maxDif", maxChange);
                            } else {
                                builder.AppendLine("------Max Val: " + val.Value.MaximumValue.ToString() + " W");
                            }
                                invValue.addValue("id", counter.ToString());
                                invValue.addValue("yield", val.Value.Yield);
                                invValue.addValue("max", val.Value.MaximumValue);
                                result.addValue("wRInfo", invValue);
                                // Each inverter's yield is recorded as a measurement named by its
                                // number, for example WR 2 Yield (kWh).
                                result.MeasurementValues.setValue("WR " + counter.ToString() + " Yield (kWh)", val.Value.Yield);
                            counter++;
                        }
                    }
                }
                    
            }
            } catch (Exception e) {
                result.State = ResultState.Error;
                log4.Error("SolarLog funcs exec", e);
                builder.AppendLine("An unknown error occured during the execution of our SolarLog check");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            } finally {
                try {
                    // client is null when an exception came before it was created; the resulting
                    // exception is swallowed here like any disconnect failure.
                    client.Disconnect();
                    client = null;
                } catch (Exception) {
                }
            }
                // Clears the flag once lastCheck is on a different day of the month than now, so a
                // later call after 10:00 can download again.
                if (lastCheck != DateTime.MinValue) {
                    if (!(lastCheck.Day == DateTime.Now.Day)) {
                        checkedForToday = false;
                    }
                }
                try {
                    if (db != null) {
                        // Saved even when the check failed, so the next call restores the time of
                        // the last started download or the previously restored value.
                        db.saveInDB("LastCheck",lastCheck.ToString());
                        log4.Debug("saved time: " + lastCheck.ToString());
                    }
                }
                catch (Exception e) {
                    log4.Debug("saving db failed", e);
                }
            // The report replaces any earlier Message on the result.
            result.Message = builder.ToString();
            return result;
        }

        /// <summary>
        /// Builds the path of a file on the ftp server
        /// </summary>
        /// <param name="directory">directory on the ftp server</param>
        /// <param name="fileName">name of the file</param>
        /// <returns></returns>
        private static String BuildRemoteFtpPath(String directory, String fileName) {
            // Example: a directory of data\logs\ gives data/logs/days_hist.js. A null, empty, "/"
            // or "\" directory gives the bare file name, relative to the FTP working directory.
            if (!String.IsNullOrEmpty(directory) && directory != "/" && directory != "\\") {
                var remoteDir = directory.Replace('\\', '/').TrimEnd('/');
                return remoteDir + "/" + fileName;
            } else {
                return fileName;
            }
        }

        /// <summary>
        /// Must run before the download, which writes into solarDir; creation errors are ignored
        /// here.
        /// </summary>
        private void checkForSEDir() {
            if (!Directory.Exists(solarDir)) {
                try {
                    Directory.CreateDirectory(solarDir);
                    log4.Debug("dire created " + solarDir);
                } catch (Exception) {
                }
            }
        }
        /// <summary>
        /// Deletes cached files last written more than 40 days ago or of zero length. Any exception
        /// ends the scan silently and leaves the remaining files in place.
        /// </summary>
        private void cleanOldFiles() {
            try {
                if (Directory.Exists(solarDir)) {
                    log4.Debug("Cleaning old files in " + solarDir);
                    foreach (var file in Directory.GetFiles(solarDir)) {
                        FileInfo info = new FileInfo(file);
                        if ((DateTime.Now - File.GetLastWriteTime(file)).TotalDays > 40 || info.Length == 0) {
                            log4.Debug("File: " + file + " Length: " + info.Length.ToString() +",LastWrite:"+File.GetLastWriteTime(file).ToString());
                            File.Delete(file);
                        }
                    }
                }
            }
            catch (Exception) {
            }
        }
    }

    /// <summary>
    /// Holds one history line's date and per-inverter values keyed by field position in the line,
    /// starting at 1, plus optional day-before values keyed the same way.
    /// </summary>
    public class SolarLogEntry {
        private DateTime date = DateTime.MinValue;

        public DateTime Date {
            get { return date; }
        }

        private Dictionary<int, SolarValue> values = new Dictionary<int, SolarValue>();

        private Dictionary<int, SolarValue> valuesBefore = new Dictionary<int, SolarValue>();

        public Dictionary<int, SolarValue> ValuesBefore {
            get { return valuesBefore; }
            set { valuesBefore = value; }
        }

        public Dictionary<int, SolarValue> Values {
            get { return values; }
        }

        /// <summary>
        /// Initialise with only one line
        /// </summary>
        /// <param name="line"></param>
        public SolarLogEntry(String line) {
            parseLine(line, false);
        }

        /// <summary>
        /// Use this constructor, when you have the entries for yesterday and today
        /// </summary>
        /// <param name="line"></param>
        /// <param name="secondLine"></param>
        public SolarLogEntry(String line,String secondLine) {
            // The second line only fills ValuesBefore and its date field is skipped, so Date
            // always comes from the first line.
            parseLine(line, false);
            parseLine(secondLine, true);
        }

        /// <summary>
        /// Strips the da[dx++]= prefix and all quotes, splits on "|" and treats field 0 as the
        /// date. Example: fields date|12500;3000|8000;2500 give key 1 with Yield 12.5 and
        /// MaximumValue 3000, and key 2 with 8 and 2500.
        /// </summary>
        private void parseLine(String line, bool onlyParseValues) {
            line = line.Replace("da[dx++]=", "");
            line = line.Replace("\"", "");
            String[] splitter = line.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
            if (!onlyParseValues) {
                // Parsed with the current culture; a date it cannot read throws to the caller.
                date = DateTime.Parse(splitter[0]);
            }
            int counter = 0;
            foreach (String entry in splitter) {
                if (counter == 0) {
                    counter++;
                    continue;
                }
                // Each field needs at least two ";"-separated numbers parsed in the current
                // culture, and fewer throw IndexOutOfRangeException.
                String[] values = entry.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                double value1 = double.Parse(values[0]);
                double value2 = double.Parse(values[1]);
                // The first number is divided by 1000 before it becomes Yield, which the report
                // labels kWh.
                value1 /= 1000;
                SolarValue val = new SolarValue();
                    val.Yield = value1;
                    val.MaximumValue = value2;
                if (onlyParseValues) {
                        valuesBefore.Add(counter, val);
                } else {
                        this.values.Add(counter, val);
                    }
                counter++;
            }
        }
    }

    /// <summary>
    /// Both fields start at -1 until set; parseLine always sets both.
    /// </summary>
    public class SolarValue {
        private double yield = -1;
        private double maximumValue = -1;

        public double Yield {
            get { return yield; }
            set { yield = value; }
        }
        public double MaximumValue {
            get { return maximumValue; }
            set { maximumValue = value; }
        }
    }
}
