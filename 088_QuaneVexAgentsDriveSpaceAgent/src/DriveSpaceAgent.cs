/*
 * Runs a per-drive free-space check as a monitoring agent and keeps a rolling history of daily
 * usage samples so it can estimate the days left until the free-space threshold is reached.
 * DriveSpaceAgent.execute validates the "disc" and "space" settings, opens a SensorDB for this
 * agent, and hands the work to its DriveSpaceFunctions instance.
 * DriveSpaceFunctions.getDiskSpaceResult loads the stored SpaceMeasurePoint list from that DB,
 * evaluates the drive against the threshold, updates and trims the list, and saves it back as JSON
 * under "pointData". The agent also lists fixed, ready drives for remote display and builds
 * default per-drive configurations. A separate percent-only overload returns an AgentResult
 * without touching the history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.Sensor;

namespace QuaneVex.Agents.DriveSpaceAgent
{
    /// <summary>
    /// Agent that checks one configured drive letter against a free-space threshold and reports the
    /// result, the measurement values and the growth history collected by DriveSpaceFunctions.
    /// </summary>
    [QuaneVex.DataTypes.Agents.AgentAttribute("DriveSpaceAgent",
                                                "9BB0B56D-F012-456f-8E20-F3E37E8166D9",
                                                false, Author = "Alex Example", Version = "1.0", CreateDate = "01.07.2008", Category = "Operating System")]                                                
    public class DriveSpaceAgent : GenericAgent
    {
        /// <summary>
        /// Shared logger for all agent instances. Errors in execute and getRemoteData go here.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DriveSpaceAgent));

        private const int BYTES_TO_MEGABYTE = 1048576; // =1024*1024

        /// <summary>
        /// A new SensorDB is assigned on each successful execute and passed on, so the point
        /// history is stored per agent type name and Guid.
        /// </summary>
        private SensorDB db;

        /// <summary>
        /// Kept for the agent's lifetime, so its point list also persists in memory between runs.
        /// loadCurrentResult replaces that list only when the DB holds a non-empty entry.
        /// </summary>
        private DriveSpaceFunctions drvFunct = new DriveSpaceFunctions();

        #region Constructor

        public DriveSpaceAgent()
        {
        }

        #endregion

        /// <summary>
        /// Returns Failed at once, with no summary value, when either setting is empty. Otherwise
        /// it delegates the check and always appends a "summary" value that holds the final state,
        /// the interval and a readable form of the threshold.
        /// </summary>
        public override Result execute()
        {
            Result tmp_result = new Result("main", 102, this.Guid);
            
            if (no_arguments()) 
            {
                tmp_result.State = ResultState.Failed;
                return tmp_result;
            }

            string threshold = string.Empty; //free space must be at least'space'MBytes            
            ResultValue resultValue;
            try
            {
                threshold = Parameter["space"];
                // This must be created before the call below, because getDiskSpaceResult loads and
                // saves the measurement history through it.
                db = new SensorDB(GetType().Name, Guid);
                // The first entry of the "disc" setting is lowercased, because DriveSpaceFunctions
                // matches it against the lowercased first character of each drive name. For
                // example, "C" matches "C:\".
                tmp_result = drvFunct.getDiskSpaceResult(Parameter["disc"][0].ToString().ToLower(), threshold, db, tmp_result);                
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the parameter lookup or by the delegated check end up here.
                // The result then carries Error plus an "unknownInitErr" marker, and the summary
                // is still added below.
                log4.Error("DriveSpace agent action", ex);
                tmp_result.State = ResultState.Error;
                tmp_result.Message = "--Error: An unknown error has occured during the initalisation of our drive space check";
                tmp_result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            try
            {
                // Only the displayed threshold is changed here, so "10|%" is shown as "10 %". The
                // raw value has already been passed to the check.
                if (threshold.Contains("|"))
                {
                    threshold = threshold.Replace("|", " ");
                }
            }
            catch (Exception) { }

            // The summary takes the state as it stands after the check or the error handling, so
            // it mirrors the overall outcome.
            resultValue = new ResultValue(tmp_result.State);
            resultValue.addValue("interval", Interval);
            resultValue.addValue("threshold", threshold);
            tmp_result.addValue("summary", resultValue);

            return tmp_result;
        }

        /// <summary>
        /// Maps each fixed, ready drive letter to its total size in gigabytes, prefixed with "label
        /// - " when the volume has a label. Any exception marks the returned data with an error
        /// message.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {                        
            RemoteData data = new RemoteData();

            try
            {
                foreach (DriveInfo drv in getDrives())
                {
                    GenericUnit gu = new GenericUnit(drv.TotalSize, MeasurementUnit.Byte);
                    string value = drv.VolumeLabel == string.Empty ? gu.ToString(MeasurementUnit.GigaByte) : drv.VolumeLabel + " - " + gu.ToString(MeasurementUnit.GigaByte);
                    data.addValue(drv.Name[0].ToString(), value);
                }
            }
            catch(Exception ex) 
            {
                log4.Error("DriveSpace, remoteData, ", ex);
                data.setError("Failed to read drive information");
            }            
            return data;

        }

        /// <summary>
        /// Keeps only fixed drives that report IsReady. Removable, network and not-ready drives
        /// never show up in remote data or default configurations.
        /// </summary>
        private List<DriveInfo> getDrives() 
        {
            List<DriveInfo> drives = new List<DriveInfo>();
            foreach (DriveInfo x in DriveInfo.GetDrives())
            {
                if (x.DriveType == DriveType.Fixed && x.IsReady)
                    drives.Add(x);
            }
            return drives;
        }

        /// <summary>
        /// Checks the configured arguments for validity
        /// </summary>
        /// <returns>Returns true, if one of the arguments is empty</returns>
        public bool no_arguments()
        {
            // Both "disc" and "space" are required. If either one is empty, execute stops before
            // any drive is read.
            if (isParameterEmpty("disc") || isParameterEmpty("space"))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Builds one pre-checked configuration per fixed, ready drive, named "HDD &lt;letter&gt;",
        /// with a default threshold of 10 percent free ("10|%"). This happens only when
        /// OSTools.isServer() returns true; otherwise, or on any exception, the list holds whatever
        /// was built so far.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> result = new List<AgentConfiguration>();
            try
            {
                if (OSTools.isServer())
                {
                    foreach (DriveInfo drv in getDrives())
                    {
                        string letter = drv.Name[0].ToString();
                        AgentConfiguration config = new AgentConfiguration(AgentType, "HDD " + letter, 15);
                        config.Description = drv.VolumeLabel;
                        config.isChecked = true;
                        config.addSetting("disc", letter);
                        // "10|%" uses the pipe-separated form that getDiskSpaceResult reads as a
                        // percentage because it contains "%".
                        config.addSetting("space", "10|%");
                        result.Add(config);
                    }
                }

            }
            catch (Exception) { }
            return result;
        }
    }

    /// <summary>
    /// Evaluates free space on a drive against a threshold and keeps a list of usage samples, each
    /// spanning about a day, so it can derive average growth and a days-left estimate.
    /// </summary>
    public class DriveSpaceFunctions 
    {
        /// <summary>
        /// Logs under the DriveSpaceAgent logger name, so messages from both classes share one
        /// logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DriveSpaceAgent));

        /// <summary>
        /// Samples in the order they were added, oldest at index 0, capped at 90 entries. It is
        /// serialized to the DB as a whole after every check.
        /// </summary>
        private List<SpaceMeasurePoint> lastPoints = new List<SpaceMeasurePoint>();

        /// <summary>
        /// Null when the three-argument overload is used. In that case no history is loaded or
        /// saved, and only the in-memory list is used.
        /// </summary>
        private SensorDB db;

        public Result getDiskSpaceResult(string driveLetter, string rawValue, Result result)
        {
            return getDiskSpaceResult(driveLetter, rawValue, null, result);
        }

        /// <summary>
        /// The threshold text can take three forms. "&lt;n&gt;|%" means at least n percent free. A
        /// value containing "|" without "%" is parsed by GenericUnit's string constructor. A plain
        /// number means megabytes. Messages are collected and written to result.Message at the end,
        /// on every path.
        /// </summary>
        public Result getDiskSpaceResult(string driveLetter, string rawValue, SensorDB db, Result result)
        {
            StringBuilder messageBuilder = new StringBuilder();
            DriveInfo[] m_drives = null;

            // The DB must be set before loadCurrentResult, which reads from this field.
            this.db = db;
            loadCurrentResult();

            try
            {
                m_drives = DriveInfo.GetDrives();
            }
            catch (Exception ex)
            {
                log4.Debug("DriveSpaceFunctions, getDrives", ex);
                result.State = ResultState.Error;
                messageBuilder.AppendLine("Could not receive drive list. Please make sure you have the needed rights to view drive list!");
                result.addValue("drivenotavailable", new ResultValue(ResultState.Error));
            }

            // The drive evaluation runs only if the incoming result is still Ok. When the drive
            // list could not be read, the state is Error and m_drives stays null, so the loop
            // below is never reached with a null array.
            if (result.State == ResultState.Ok)
            {

                DriveInfo drv = null;

                foreach (DriveInfo dr in m_drives)
                {
                    try
                    {
                        // Compares only the first character of each drive name, so driveLetter
                        // must already be a single lowercase letter to match.
                        if (dr.Name[0].ToString().ToLower().Equals(driveLetter))
                        {
                            drv = dr;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("DriveSpaceFunctions, foreach", ex);
                        result.State = ResultState.Error;
                        messageBuilder.AppendLine("Could not read space used for drive " + driveLetter);
                        ResultValue errorValue = new ResultValue(ResultState.Error);
                        errorValue.addValue("letter", driveLetter.ToUpper());
                        result.addValue("driveusagenotavail", errorValue);
                    }
                }

                try
                {

                    // Each failure case marks the result Error and adds a keyed value carrying the
                    // uppercase letter, so callers can tell a missing drive from one that is not
                    // ready.
                    if (drv == null)
                    {
                        log4.InfoFormat("DriveSpaceFunctions Drive not found {0}", driveLetter);
                        result.State = ResultState.Error;
                        messageBuilder.AppendLine("Drive " + driveLetter + " not found");
                        ResultValue errorValue = new ResultValue(ResultState.Error);
                        errorValue.addValue("letter", driveLetter.ToUpper());
                        result.addValue("drivenotfound", errorValue);
                    }
                    else if (!drv.IsReady)
                    {
                        log4.InfoFormat("DriveSpaceFunctions Drive not ready {0}", drv.Name);
                        result.State = ResultState.Error;
                        messageBuilder.AppendLine("Drive " + driveLetter + " not ready");
                        ResultValue errorValue = new ResultValue(ResultState.Error);
                        errorValue.addValue("letter", driveLetter.ToUpper());
                        result.addValue("drivenotready", errorValue);
                    }
                    else
                    {
                        bool isPercent = false;
                        int percent = 10;
                        GenericUnit threshold = null;
                        // int.Parse and long.Parse throw FormatException on inputs such as
                        // "10.5|%" or "500.5". That exception is caught below and reported as
                        // "floatErr".
                        if (rawValue.Contains("|"))
                        {
                            if (rawValue.Contains("%"))
                            {
                                log4.Debug("use percent");
                                isPercent = true;
                                percent = int.Parse(rawValue.Substring(0, rawValue.IndexOf("|")));
                            }
                            else
                            {
                                threshold = new GenericUnit(rawValue.ToString());
                            }
                        }
                        else
                        {
                            // A bare number is read as megabytes. For example, "500" requires at
                            // least 500 MB free.
                            threshold = new GenericUnit(long.Parse(rawValue), MeasurementUnit.MegaByte);
                        }

                        GenericUnit availableSpace = new GenericUnit(drv.AvailableFreeSpace, MeasurementUnit.Byte);
                        GenericUnit totalSpace = new GenericUnit(drv.TotalSize, MeasurementUnit.Byte);
                        // This is the free share of the drive, rounded to one decimal. For
                        // example, 50 GB free of 200 GB gives 25.0.
                        double percent_free = (double)availableSpace.getAsByte() / (double)totalSpace.getAsByte() * 100;
                        percent_free = Math.Round(percent_free, 1);
                        // Displayed values use gigabytes unless a GenericUnit threshold exists, in
                        // which case they use that threshold's unit. Percent thresholds always
                        // keep gigabytes.
                        MeasurementUnit usedUnit = MeasurementUnit.GigaByte;
                        string usedUnitString = "GBytes";
                        if (threshold != null)
                        {
                            usedUnit = threshold.Unit;
                            usedUnitString = threshold.UnitAsString;
                        }
                        ResultValue resultValue = null;
                        if (isPercent)
                        {
                            // The percent branch records percent free plus free and used space in
                            // GiB (bytes divided by 1024^3). With "10|%" and 25.0 percent free,
                            // the check passes, because it passes when percent_free is at least
                            // the configured percent.
                            result.MeasurementValues = new MeasurementValues(percent, MeasurementUnit.TeraByte);
                            result.MeasurementValues.setValue("Free space % " + driveLetter.ToUpper(), percent_free);
                            result.MeasurementValues.setValue("Free space GByte " + driveLetter.ToUpper(), Convert.ToDouble(drv.AvailableFreeSpace) / 1073741824.0);
                            result.MeasurementValues.setValue("Used space GByte " + driveLetter.ToUpper(), Convert.ToDouble(drv.TotalSize - drv.AvailableFreeSpace) / 1073741824.0);
                            if (percent_free >= percent)
                            {
                                resultValue = new ResultValue(ResultState.Ok);
                                messageBuilder.AppendLine("Enough space: " + percent_free.ToString() + " %, " + availableSpace.getAsCustom(MeasurementUnit.GigaByte).ToString() + " GByte");
                            }
                            else
                            {
                                resultValue = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                messageBuilder.AppendLine("Not enough space: " + percent_free.ToString() + " %," + availableSpace.getAsCustom(MeasurementUnit.GigaByte).ToString() + " GByte");
                            }
                            resultValue.addValue("threshold", percent.ToString() + "%");

                        }
                        else
                        {
                            // This branch compares raw byte counts, so the threshold unit only
                            // affects display. Free space equal to the threshold counts as enough.
                            result.MeasurementValues = new MeasurementValues(Convert.ToDouble(threshold.getAsGByte()), MeasurementUnit.TeraByte);
                            result.MeasurementValues.setValue("Free space GByte " + driveLetter.ToUpper(), Convert.ToDouble(drv.AvailableFreeSpace) / 1073741824.0);
                            result.MeasurementValues.setValue("Used space GByte " + driveLetter.ToUpper(), Convert.ToDouble(drv.TotalSize - drv.AvailableFreeSpace) / 1073741824.0);
                            result.MeasurementValues.setValue("Free space % " + driveLetter.ToUpper(), percent_free);
                            if (availableSpace.getAsByte() >= threshold.getAsByte())
                            {
                                resultValue = new ResultValue(ResultState.Ok);
                                messageBuilder.AppendLine("Enough space: " + availableSpace.getAsCustom(threshold.Unit) + " " + threshold.UnitAsString);
                            }
                            else
                            {
                                resultValue = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                messageBuilder.AppendLine("Not enough space: " + availableSpace.getAsCustom(threshold.Unit) + " " + threshold.UnitAsString);
                            }
                            resultValue.addValue("threshold", threshold.ToString());

                        }

                        // Builds the short header text. A percent threshold gives something like
                        // "25% (50 GBytes)". An absolute threshold gives "free / total unit". Byte
                        // and kilobyte units are shown in megabytes instead.
                        StringBuilder valueBuilder = new StringBuilder();

                        if (isPercent)
                        {
                            valueBuilder.Append(percent_free.ToString() + "% (");
                            if (usedUnit == MeasurementUnit.Byte || usedUnit == MeasurementUnit.Kilobyte)
                            {
                                valueBuilder.Append(availableSpace.getAsCustom(MeasurementUnit.MegaByte) + " MBytes");
                            }
                            else
                            {
                                valueBuilder.Append(availableSpace.getAsCustom(usedUnit) + " " + usedUnitString);
                            }
                            valueBuilder.Append(")");
                        }
                        else
                        {
                            if (usedUnit == MeasurementUnit.Byte || usedUnit == MeasurementUnit.Kilobyte)
                            {
                                valueBuilder.Append(availableSpace.getAsCustom(MeasurementUnit.MegaByte) + " / " + totalSpace.getAsCustom(MeasurementUnit.MegaByte) + " MBytes");
                            }
                            else
                            {
                                valueBuilder.Append(availableSpace.getAsCustom(usedUnit) + " / " + totalSpace.getAsCustom(usedUnit) + " " + usedUnitString);
                            }
                        }
                        resultValue.addValue("headerValue", valueBuilder.ToString());

                        resultValue.addValue("value", availableSpace.getAsCustom(usedUnit).ToString());
                        resultValue.addValue("total", totalSpace.getAsCustom(usedUnit).ToString());
                        resultValue.addValue("unit", usedUnitString);
                        resultValue.addValue("valuePerc", percent_free);
                        resultValue.addValue("letter", driveLetter.ToUpper());
                        resultValue.addValue("fullName", drv.VolumeLabel + " (" + driveLetter.ToUpper() + ")");

                        // This is evaluated before the loop below closes stale points. It looks
                        // only at the start time of the newest point.
                        bool newPointRequired = checkIfNewPointIsRequired();
                        int invalidPointCounter = 0;

                        if (lastPoints.Count > 0)
                        {
                            double averageGrowth = 0;
                            int count = 0;
                            // Only closed points with positive growth count toward the average.
                            // Open points are counted as invalid for this run. If an open point
                            // started more than a day ago, it is closed with the current used
                            // bytes, so it can count in later runs and is saved in its closed
                            // state.
                            foreach (SpaceMeasurePoint smp in lastPoints)
                            {
                                if (smp.EndTimeStamp != DateTime.MinValue)
                                {
                                    double growth = smp.calculateGrowth();
                                    if (growth > 0)
                                    {
                                        averageGrowth += growth;
                                        count++;
                                    }
                                }
                                else
                                {
                                    invalidPointCounter++;
                                    log4.Debug("PointStartTime: " + smp.StartTimeStamp.ToString());
                                    //automagically fix the non finished point if its a day old
                                    if ((DateTime.Now - smp.StartTimeStamp).TotalDays > 1)
                                    {
                                        smp.EndTimeStamp = DateTime.Now;
                                        smp.EndUsage = drv.TotalSize - drv.AvailableFreeSpace;
                                    }
                                }
                            }
                            if (count > 0)
                            {
                                averageGrowth /= count;
                                // The average is the mean fractional growth over the span of one
                                // point. For example, points growing 100→110 GB and 100→120 GB
                                // average to 0.15.
                                double timeTillWarning = daysTillTresholdReached(averageGrowth, drv.TotalSize - drv.AvailableFreeSpace, drv.TotalSize, rawValue);
                                // A negative estimate means either that growth was not positive or
                                // that usage is already past the threshold. It is only logged, and
                                // no days-left value or message is added.
                                if (timeTillWarning < 0)
                                {
                                    log4.Debug("Average Growth calced: " + averageGrowth.ToString());
                                    log4.Debug("total size: " + drv.TotalSize.ToString());
                                    log4.Debug("availablefreespace: " + drv.AvailableFreeSpace.ToString());
                                    log4.Debug("rawValue: " + rawValue);
                                }
                                if (timeTillWarning > 0)
                                {
                                    resultValue.addValue("daysLeft", timeTillWarning);
                                    messageBuilder.AppendLine("--INFO: " + timeTillWarning.ToString() + " days left till the given treshhold is reached! (based on the current growth)");
                                }
                            }
                        }

                        // Counts the points that were already closed when this run started. Points
                        // closed in the loop above are still subtracted here, because they were
                        // counted as invalid.
                        int lastMeasureCount = lastPoints.Count - invalidPointCounter;
                        if (lastMeasureCount > 0)
                        {
                            resultValue.addValue("countMeasurePoint", lastMeasureCount);
                        }

                        result.addValue("driveInfo", resultValue);

                        // A new open point records only its start time and the current used bytes.
                        // Its end fields keep the sentinel values until a later run closes it.
                        if (newPointRequired)
                        {
                            SpaceMeasurePoint smp = new SpaceMeasurePoint();
                            smp.StartTimeStamp = DateTime.Now;
                            smp.StartUsage = drv.TotalSize - drv.AvailableFreeSpace;
                            //protect our DB from overflow
                            if (lastPoints.Count < 90)
                            {
                                lastPoints.Add(smp);
                            }
                            else
                            {
                                //delete the first one since it is the oldest one
                                lastPoints.RemoveAt(0);
                                lastPoints.Add(smp);
                            }
                        }

                        if (lastPoints.Count > 0)
                        {
                            List<ResultValue> resultList = new List<ResultValue>();
                            // Sorted by end time with the newest first. Open points have MinValue
                            // and an EndUsage of -1, so they sort last and are skipped. At most 10
                            // entries are added.
                            foreach (SpaceMeasurePoint smp in lastPoints.OrderByDescending(o => o.EndTimeStamp).ToList())
                            {
                                if (smp.EndUsage >= 0)
                                {
                                    ResultValue rv = new ResultValue(ResultState.Info);
                                    double growthPercent = Math.Round(smp.calculateGrowth(), 5);
                                    // A growth of 0.123456 rounds to 0.12346, then to 12.35 as a
                                    // percentage. Usage values are shown in whole GiB.
                                    growthPercent = Math.Round(growthPercent * 100, 2);
                                    double startUsage = Math.Round(smp.StartUsage / 1024 / 1024 / 1024);
                                    double endUsage = Math.Round(smp.EndUsage / 1024 / 1024 / 1024);
                                    rv.addValue("startUsage", startUsage);
                                    rv.addValue("endUsage", endUsage);
                                    rv.addValue("calcGrowth", growthPercent);
                                    rv.addValue("time", smp.EndTimeStamp);
                                    if (resultList.Count >= 10)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        resultList.Add(rv);
                                    }
                                }
                            }

                            ResultValue smpOOVal = new ResultValue(ResultState.Info);

                            if (resultList.Count > 0)
                            {
                                // Every entry is stored under the same "items" key.
                                // "measurePoints" is added only when at least one closed point
                                // exists.
                                resultList.ForEach(item => { smpOOVal.addValue("items", item); });

                                result.addValue("measurePoints", smpOOVal);

                            }
                        }
                    }
                }
                catch (FormatException ex)
                {
                    log4.Debug("DriveSpaceFunctions, get info, input format ", ex);
                    result.State = ResultState.Error;
                    messageBuilder.AppendLine("--Error: Please do not use floating point numbers in the setting \"Free Space\"");
                    result.addValue("floatErr", new ResultValue(ResultState.Error));
                }
                catch (Exception ex)
                {
                    log4.Debug("DriveSpaceFunctions, get info", ex);
                    result.State = ResultState.Error;
                    messageBuilder.AppendLine("--Error: An unknown error has occured during the execution of our drive space check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }
            #region Timer saving
            // Runs on every path, including the error paths, so the loaded or updated list is
            // always written back when a DB is set. Serialization and save errors are ignored.
            saveCurrentPoint();
            #endregion Timer saving
            result.Message = messageBuilder.ToString();

            return result;
        }

        /// <summary>
        /// Returns true when there are no points yet, or when the newest point started more than
        /// one day ago. A newest point with an unset start time never triggers a new one.
        /// </summary>
        private bool checkIfNewPointIsRequired()
        {
            bool newPointRequired = false;
            if (lastPoints.Count == 0)
            {
                //we never get any measurepoints, lets save one
                newPointRequired = true;
            }
            else
            {
                DateTime startTime = lastPoints[lastPoints.Count-1].StartTimeStamp;
                if (startTime != DateTime.MinValue)
                {
                    if ((DateTime.Now - startTime).TotalDays > 1)
                    {
                        newPointRequired = true;
                    }
                }
            }

            return newPointRequired;
        }

        private void saveCurrentPoint()
        {
            try
            {
                String json = Newtonsoft.Json.JsonConvert.SerializeObject(lastPoints);
                if (null != db)
                {
                    db.saveInDB("pointData", json);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Replaces the whole list with the stored one. The "null" check guards against the JSON
        /// text that a null list serializes to, which would otherwise set lastPoints to null. Read
        /// and parse errors leave the current list unchanged.
        /// </summary>
        public void loadCurrentResult()
        {
            try
            {
                if (null != db)
                {
                    string dbEntry = db.readFromDB("pointData");
                    if (!string.IsNullOrEmpty(dbEntry) && dbEntry != null && dbEntry != "null")
                    {
                        lastPoints = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SpaceMeasurePoint>>(dbEntry);
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Converts the threshold into the maximum used bytes allowed, then solves usage·(1+g)^n =
        /// limit for n. For example, with total 200 GB and "10|%", the limit is 180 GB. At 150 GB
        /// used and g = 0.1, n = ln(1.2)/ln(1.1) ≈ 1.91. The result is -1 when growth is not
        /// positive.
        /// </summary>
        private double daysTillTresholdReached(double growthRate, double currentUsage, double totalSize, string rawCompareValue)
        {
            double result = -1;
            double bytesTilTreshold = -1;
            if (rawCompareValue.Contains("|"))
            {
                if (rawCompareValue.Contains("%"))
                {
                    double percent = int.Parse(rawCompareValue.Substring(0, rawCompareValue.IndexOf("|")));
                    // This is the used bytes at which free space drops to the given percent. For
                    // example, 10 percent of a 200 GB drive gives 180 GB.
                    bytesTilTreshold = (100 - percent) * totalSize / 100;
                }
                else
                {
                    GenericUnit threshold = new GenericUnit(rawCompareValue.ToString());
                    bytesTilTreshold = totalSize - threshold.getAsByte();
                }
            }
            else
            {
                // A bare number is treated as megabytes, matching getDiskSpaceResult, so the limit
                // is the total size minus that many megabytes.
                GenericUnit threshold = new GenericUnit(long.Parse(rawCompareValue), MeasurementUnit.MegaByte);
                bytesTilTreshold = totalSize - threshold.getAsByte();
            }

            if (growthRate > 0)
            {
                // the dark part of that formula i have stolen from:
                // http://stackoverflow.com/questions/8459412/how-to-calculate-number-of-days-left-until-storage-capacity-is-full
                result = Math.Log(bytesTilTreshold / currentUsage) / Math.Log(1 + growthRate);
                result = Math.Round(result, 2);
            }

            return result;
        }

        #region Agency
        /// <summary>
        /// Uses the same filter as the agent's private getDrives: only fixed drives that report
        /// IsReady.
        /// </summary>
        public List<DriveInfo> getDrives()
        {
            List<DriveInfo> drives = new List<DriveInfo>();
            foreach (DriveInfo x in DriveInfo.GetDrives())
            {
                if (x.DriveType == DriveType.Fixed && x.IsReady)
                    drives.Add(x);
            }
            return drives;
        }

        /// <summary>
        /// A percent-only check that returns an AgentResult and does not load, update or save any
        /// measurement history. It returns early when the drive list, the drive or its readiness is
        /// unavailable.
        /// </summary>
        public AgentResult getDiskSpaceResult(string driveLetter, int minPercentFree)
        {
            AgentResult result = new AgentResult();
            DriveInfo[] m_drives = null;
            try
            {
                m_drives = DriveInfo.GetDrives();
            }
            catch (Exception ex)
            {
                log4.Debug("DriveSpaceFunctions, getDrives", ex);
                result.IsError = true;
                result.Message.AppendLine("Could not receive drive list. Please make sure you have the needed rights to view drive list!");
            }

            // If the drive list failed, m_drives is null. Returning here keeps the loop below from
            // running on it.
            if (m_drives == null)
            {
                return result;
            }

            GenericUnit availableSpace = null;

            DriveInfo drv = null;

            foreach (DriveInfo dr in m_drives)
            {
                try
                {
                    if (dr.Name[0].ToString().ToLower().Equals(driveLetter))
                    {
                        drv = dr;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("DriveSpaceFunctions, foreach", ex);
                    result.IsError = true;
                    result.Message.AppendLine("Could not read space used for drive " + driveLetter);
                }
            }

            if (drv == null)
            {
                log4.InfoFormat("DriveSpaceFunctions Drive not found {0}", driveLetter);
                result.IsError = true;
                result.Message.AppendLine("Drive " + driveLetter + " not found");
                return result;
            }
            else if (!drv.IsReady)
            {
                log4.InfoFormat("DriveSpaceFunctions Drive not ready {0}", drv.Name);
                result.IsError = true;
                result.Message.AppendLine("Drive " + driveLetter + " not ready");
                return result;
            }

            try
            {
                availableSpace = new GenericUnit(drv.AvailableFreeSpace, MeasurementUnit.Byte);
                GenericUnit totalSpace = new GenericUnit(drv.TotalSize, MeasurementUnit.Byte);
                double percent_free = (double)availableSpace.getAsByte() / (double)totalSpace.getAsByte() * 100;
                percent_free = Math.Round(percent_free, 1);
                // The measurement range is 0–100 percent, with the configured minimum as the limit
                // value. The check passes when the rounded free percentage is at least
                // minPercentFree.
                result.MValues = new MeasurementValues(100, minPercentFree, MeasurementUnit.Percent);
                result.MValues.setValue("Freespace " + driveLetter.ToUpper(), percent_free);
                log4.Debug("Check on drive: " + drv.Name);
                log4.Debug("available free space in percent method raw: " + drv.AvailableFreeSpace.ToString());
                if (percent_free >= minPercentFree)
                {
                    result.Message.AppendLine("Enough space: " + percent_free.ToString() + " %, " + availableSpace.getAsCustom(MeasurementUnit.MegaByte).ToString() + " MByte");
                }
                else
                {
                    result.IsError = true;
                    result.Message.AppendLine("Not enough space: " + percent_free.ToString() + " %," + availableSpace.getAsCustom(MeasurementUnit.MegaByte).ToString() + " MByte");
                }

            }
            catch (Exception ex)
            {
                log4.Debug("DriveSpaceFunctions, calc", ex);
                result.IsError = true;
                result.Message.AppendLine("Could not read space used for drive " + driveLetter);
            }
            return result;
        }
        #endregion Agency
    }

    /// <summary>
    /// One usage sample window. The start fields are set when the window opens, and the end fields
    /// when a later run closes it. The values -1 and DateTime.MinValue mean "not yet recorded", and
    /// these are the values that other code tests for.
    /// </summary>
    public class SpaceMeasurePoint
    {

        #region  Properts & Members
        /// <summary>
        /// the byte on the start time
        /// </summary>
        public double StartUsage { get { return this.startUsage; } set { this.startUsage = value; } }
        /// <summary>
        /// the time when we collected our first measure point
        /// </summary>
        public DateTime StartTimeStamp { get { return this.startTimeStamp; } set { this.startTimeStamp = value; } }
        /// <summary>
        /// the byte usage on the end time
        /// </summary>
        public double EndUsage { get { return this.endUsage; } set { this.endUsage = value; } }
        /// <summary>
        /// the time when we collected our second measure point
        /// </summary>
        public DateTime EndTimeStamp { get { return this.endTimeStamp; } set { this.endTimeStamp = value; } }


        private double startUsage = -1;
        private DateTime startTimeStamp = DateTime.MinValue;
        private double endUsage = -1;
        private DateTime endTimeStamp = DateTime.MinValue;
        #endregion Properts

        /// <summary>
        /// Returns the fractional change in used bytes between start and end, for example 100→110
        /// GB gives 0.1. It returns -1 when either usage is unset. Under double division, a start
        /// usage of 0 gives Infinity or NaN.
        /// </summary>
        public double calculateGrowth()
        {
            double result = -1;
            if (this.endUsage != -1 && this.startUsage != -1)
            {
                result = (this.endUsage - this.startUsage) / this.startUsage;
            }
            return result;
        }

    }
}
