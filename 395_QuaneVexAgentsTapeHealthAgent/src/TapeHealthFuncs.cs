/*
 * Performs a tape and tape drive health check against a backup product's SQL Server database and
 * writes all findings into a caller-supplied Result. getTapeHealth first builds the server path
 * and checks the credentials, then connects with one retry and runs two queries: one for tape
 * media changed within the last day and one for LTO drives. Each tape row is compared with the
 * hard error, soft error, mount and power-on limits, and each drive with a cleaning age or its
 * cleaning flag. Any breach sets the whole result to Critical and appends an ERROR line. Per-item
 * values are grouped under tapeInfo and driveInfo, and the collected text becomes Result.Message.
 */
using log4net;
using QuaneVex.Agent.Common.Database;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.TapeHealthAgent
{
    public enum TapeAccess
    {
        Symantec = 1,
        DirectAcces = 2,
        NoInformation = 3
    }
    class TapeHealthFuncs
    {
        /// <summary>
        /// The database name is fixed; only the server part is supplied through usedDatabase.
        /// </summary>
        private const string DATABASE_NAME = "BEDB";
        /// <summary>
        /// Returns tape media rows modified within the past 24 hours (GETUTCDATE()-1 subtracts one
        /// day), limited to one media type. The column names listed here must match the dr[...]
        /// lookups in the tape loop.
        /// </summary>
        private const string TAPE_HEALTH_SQL = "SELECT     MediaType,MediaLabel,LocationName, TotalInUseHours, TotalSeekErrors,TotalWriteBytes, TotalWriteSoftErrors, TotalWriteHardErrors,TotalMounts,TotalReadBytes, TotalReadSoftErrors, TotalReadHardErrors, MaxCleaningCount FROM         Media_View WHERE        ModifiedDateTime > (GETUTCDATE()-1) and MediaType=8";
        /// <summary>
        /// Returns drive rows restricted to the LTO media type, giving the name, cleaning flag and
        /// last cleaning time that the drive loop reads.
        /// </summary>
        private const string TAPE_DRIVE_SQL_CMD = "SELECT  DriveName,TotalInUseHours,CleaningNeededFlag,CleaningDateTime FROM Drive_Device_View where MediaTypeName = 'LTO'";
        /// <summary>
        /// Logs under the agent's type, so messages from both classes share one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TapeHealthAgent));
        /// <summary>
        /// Limits are inclusive upper bounds: a count equal to its limit passes, and only a larger
        /// one is Critical. A soft limit or maxDaysSinceLastCleaning of -1 switches that comparison
        /// off.
        /// </summary>
        public Result getTapeHealth(string usedDatabase, bool useWindowsAuthentication, string user, string pass, bool isLocal, int readHardErrorCount, int writeHardErrorCount, int readSoftErrorCount, int writeSoftErrorCount, int mountCount, int maxPowerInUse, int maxDaysSinceLastCleaning, Result result)
        {
            StringBuilder messag = new StringBuilder();
            messag.AppendLine("Tape Health Overview");
            messag.AppendLine("---------------------------------------");
            string pathToDatabase = string.Empty;
            try
            {
                // Assigns a fresh unitless measurement set, so this run's tape and drive figures
                // go into an empty container.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.None);
                if (isLocal)
                {
                    // Local mode prefixes the host name. For example, usedDatabase BKUPEXEC on
                    // host SRV01 gives SRV01\BKUPEXEC. Otherwise usedDatabase is used unchanged as
                    // the server path.
                    pathToDatabase = Dns.GetHostName() + "\\" + usedDatabase;
                }
                else
                {
                    pathToDatabase = usedDatabase;
                }
                if (useWindowsAuthentication == false)
                {
                    // A SQL login without both credentials is reported Critical here. This also
                    // makes the state test below skip the connection attempt.
                    if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
                    {
                        ResultValue authValue = new ResultValue(ResultState.Critical);
                        result.addValue("needauth", authValue);
                        messag.AppendLine("Please enter username/password to establish the connection to the Symantec database.");
                        result.State = ResultState.Critical;
                    }
                }
            }
            catch (Exception) { }
            // Database work runs only while the state is still Ok, that is, when the credential
            // check did not fail.
            if (result.State == ResultState.Ok)
            {
                DatabaseManager dbManager = null;
                try
                {
                    int tapeCount = 0;
                    dbManager = new DatabaseManager(new MsSql(DATABASE_NAME, pathToDatabase, 0, user, pass, useWindowsAuthentication));
                    try
                    {
                        // A failed first connect is logged and retried once after a five-second
                        // pause. If the retry also throws, the result becomes Critical with
                        // unknownConnErr and the message asks the user to contact support.
                        dbManager.dbConnect();
                    }
                    catch (Exception ex)
                    {
                        log4.Error("TapeHealth getTapebySym connect try 1", ex);
                        System.Threading.Thread.Sleep(5000);
                        try
                        {
                            dbManager.dbConnect();
                        }
                        catch (Exception exx)
                        {
                            log4.Error("TapeHealth getTapebySym connect try 2", exx);
                            result.State = ResultState.Critical;
                            ResultValue rvv = new ResultValue(ResultState.Critical);
                            result.addValue("unknownConnErr", rvv);
                            messag.AppendLine("No connection to the database was possible. If Symantec Backup Exec is installed please contact support at support@monitoring.example!");
                        }
                    }

                    // Both queries run only on an open connection.
                    if (dbManager.IsConnected)
                    {
                        DataTable dtTapeHealth = dbManager.sendSqlCommandV2(string.Format(TAPE_HEALTH_SQL), false);
                        List<ResultValue> resultValues = new List<ResultValue>();
                        int tapeSucCnt = 0;
                        // isTapeOk is reset for each row and cleared by any failed comparison.
                        // tapeSucCnt counts the rows in which every applied check passed.
                        bool isTapeOk = true;
                        foreach (DataRow dr in dtTapeHealth.Rows)
                        {
                            isTapeOk = true;
                            // tapeCount counts every returned row, and its current value also
                            // numbers unlabeled tapes. For example, a third row without a label
                            // becomes "Unknown LTO TAPE (Nr.3)".
                            tapeCount++;
                            string mediaLabel = string.Empty;
                            if (!dr.IsNull("MediaLabel"))
                            {
                                mediaLabel = dr["MediaLabel"].ToString();
                            }
                            else
                            {
                                mediaLabel = "Unknown LTO TAPE (Nr." + tapeCount.ToString() + ")";
                            }
                            #region Seek errors
                            // A NULL column leaves -1, which later prints an INFO "not available"
                            // line instead of a comparison. The (int) unbox requires the column to
                            // arrive as a 32-bit integer. Any other type throws
                            // InvalidCastException and ends in the outer catch as unknownErr, and
                            // the same holds for the error columns below.
                            int seekErrors = -1;
                            if (!dr.IsNull("TotalSeekErrors"))
                            {
                                seekErrors = (int)dr["TotalSeekErrors"];
                            }
                            #endregion
                            #region Hard write errors
                            int hardWriteErrors = -1;
                            if (!dr.IsNull("TotalWriteHardErrors"))
                            {
                                hardWriteErrors = (int)dr["TotalWriteHardErrors"];
                            }
                            #endregion
                            #region Hard read errors
                            int hardReadErrors = -1;
                            if (!dr.IsNull("TotalReadHardErrors"))
                            {
                                hardReadErrors = (int)dr["TotalReadHardErrors"];
                            }
                            #endregion
                            #region Soft write errors
                            int softWriteErrors = -1;
                            if (!dr.IsNull("TotalWriteSoftErrors"))
                            {
                                softWriteErrors = (int)dr["TotalWriteSoftErrors"];
                            }
                            #endregion
                            #region Soft read errors
                            int softReadErrors = -1;
                            if (!dr.IsNull("TotalReadSoftErrors"))
                            {
                                softReadErrors = (int)dr["TotalReadSoftErrors"];
                            }
                            #endregion
                            #region Power on Hours
                            double hoursPowerOn = -1;
                            if (!dr.IsNull("TotalInUseHours"))
                            {
                                // The (float) unbox expects a single-precision column. The value
                                // is rounded to one decimal before it is stored and compared, so
                                // 312.46 becomes 312.5.
                                hoursPowerOn = (float)dr["TotalInUseHours"];
                                hoursPowerOn = Math.Round(hoursPowerOn, 1);
                                // Measurement keys combine the label and the metric, such as
                                // "TAPE01 TotalInUseHours", so tapes sharing a label share a key.
                                result.MeasurementValues.setValue(mediaLabel + " TotalInUseHours", hoursPowerOn);
                            }
                            #endregion
                            #region Total Mounts
                            int totalMounts = -1;
                            if (!dr.IsNull("TotalMounts"))
                            {
                                totalMounts = (int)dr["TotalMounts"];
                                result.MeasurementValues.setValue(mediaLabel + " TotalMounts", totalMounts);
                            }
                            #endregion

                            // The per-tape value starts with state None. Only its named sub-values
                            // such as powerState carry Ok or Critical.
                            ResultValue resultV = new ResultValue(ResultState.None);
                            resultV.addValue("media", mediaLabel);
                            #region Hours power on

                            if (hoursPowerOn == -1)
                            {
                                messag.AppendLine("--INFO: Power on Hours : not available");
                            }
                            else
                            {
                                // Only a value strictly greater than the limit fails: with
                                // maxPowerInUse 300, a reading of 300.0 passes and 300.1 is
                                // Critical.
                                if (hoursPowerOn > maxPowerInUse)
                                {
                                    result.State = ResultState.Critical;
                                    resultV.addValue("powerState", ResultState.Critical);
                                    isTapeOk = false;
                                    messag.AppendLine("--ERROR: Tape (" + mediaLabel + ") is on power since " + hoursPowerOn.ToString() + " hours");
                                }
                                else
                                {
                                    resultV.addValue("powerState", ResultState.Ok);
                                }
                                resultV.addValue("powerStateStr", hoursPowerOn);
                            }

                            #endregion
                            #region Total Mounts

                            if (totalMounts == -1)
                            {
                                messag.AppendLine("--INFO: Total Mounts: not available");
                            }
                            else
                            {
                                // Same strict test, so with a mountCount of 500, exactly 500
                                // mounts pass and 501 fail.
                                if (totalMounts > mountCount)
                                {
                                    result.State = ResultState.Critical;
                                    messag.AppendLine("--ERROR: Total Mounts on tape(" + mediaLabel + ") are " + totalMounts);
                                    resultV.addValue("mountState", ResultState.Critical);
                                    isTapeOk = false;
                                }
                                else
                                {
                                    resultV.addValue("mountState", ResultState.Ok);
                                }
                                resultV.addValue("mountStateStr", totalMounts);
                            }

                            #endregion
                            #region Seek Errors

                            if (seekErrors == -1)
                            {
                                messag.AppendLine("--INFO: Seek errors: not available");
                            }
                            else
                            {
                                // Seek errors are only recorded as a measurement; no limit is
                                // applied to them.
                                result.MeasurementValues.setValue(mediaLabel + " SeekErrors", seekErrors);
                            }
                            #endregion
                            #region Hard read errors

                            if (hardReadErrors == -1)
                            {
                                messag.AppendLine("--INFO: Read hard errors: not available");
                            }
                            else
                            {
                                result.MeasurementValues.setValue(mediaLabel + " HardRead", hardReadErrors);
                                // With readHardErrorCount 0, any single hard read error makes the
                                // tape and the whole result Critical.
                                if (hardReadErrors > readHardErrorCount)
                                {
                                    result.State = ResultState.Critical;
                                    messag.AppendLine("--ERROR: Read errors on tape (" + mediaLabel + ") are " + hardReadErrors.ToString());
                                    resultV.addValue("readState", ResultState.Critical);
                                    isTapeOk = false;
                                }
                                else
                                {
                                    resultV.addValue("readState", ResultState.Ok);
                                }
                                resultV.addValue("readStateStr", hardReadErrors);
                            }
                            #endregion
                            #region Soft read errors

                            // Skipped both when the column is NULL and when the limit is -1. An
                            // unset readSoftErrorCount therefore disables the check, and the
                            // measurement is not recorded either.
                            if (softReadErrors == -1 || readSoftErrorCount == -1)
                            {
                                messag.AppendLine("--INFO: Soft read errors: not available");
                            }
                            else
                            {
                                result.MeasurementValues.setValue(mediaLabel + " SoftRead", softReadErrors);
                                if (softReadErrors > readSoftErrorCount)
                                {
                                    result.State = ResultState.Critical;
                                    messag.AppendLine("--ERROR: (Soft) Read errors on tape (" + mediaLabel + ") are " + softReadErrors.ToString());
                                    resultV.addValue("readSoftState", ResultState.Critical);
                                    isTapeOk = false;
                                }
                                else
                                {
                                    resultV.addValue("readSoftState", ResultState.Ok);
                                }
                                resultV.addValue("readSoftStateStr", softReadErrors);
                            }
                            #endregion
                            #region Hard Write errors

                            if (hardWriteErrors == -1)
                            {
                                messag.AppendLine("--INFO: Hard write errors: not available");
                            }
                            else
                            {
                                result.MeasurementValues.setValue(mediaLabel + " HardWrite", hardWriteErrors);
                                if (hardWriteErrors > writeHardErrorCount)
                                {
                                    result.State = ResultState.Critical;
                                    messag.AppendLine("--ERROR: Hard write errors on tape (" + mediaLabel + ") are " + hardWriteErrors.ToString());
                                    resultV.addValue("writeState", ResultState.Critical);
                                    isTapeOk = false;
                                }
                                else
                                {
                                    resultV.addValue("writeState", ResultState.Ok);
                                }
                                resultV.addValue("writeStateStr", hardWriteErrors);
                            }
                            #endregion
                            #region Soft write errors

                            // Follows the same rule as soft reads: a NULL column or a
                            // writeSoftErrorCount of -1 skips both the measurement and the
                            // comparison.
                            if (softWriteErrors == -1 || writeSoftErrorCount == -1)
                            {
                                messag.AppendLine("--INFO: Soft write errors: not available");
                            }
                            else
                            {
                                result.MeasurementValues.setValue(mediaLabel + " SoftWrite", softWriteErrors);
                                if (softWriteErrors > writeSoftErrorCount)
                                {
                                    result.State = ResultState.Critical;
                                    messag.AppendLine("--ERROR: Soft write errors on tape (" + mediaLabel + ") are " + softWriteErrors.ToString());
                                    resultV.addValue("writeSoftState", ResultState.Critical);
                                    isTapeOk = false;
                                }
                                else
                                {
                                    resultV.addValue("writeSoftState", ResultState.Ok);
                                }
                                resultV.addValue("writeSoftStateStr", softWriteErrors);
                            }
                            #endregion
                            // A tape counts as successful unless a comparison cleared isTapeOk.
                            // Missing data does not count as a failure.
                            if (isTapeOk)
                                tapeSucCnt++;
                            resultValues.Add(resultV);
                        }
                        if (resultValues.Count > 0)
                        {
                            ResultValue tapeOVVal = null;
                            // tapeInfo is Ok only if every tape passed. For example, 3 rows with 2
                            // passing gives Critical with succCnt 2. Each per-tape value is added
                            // under the repeated key "items". With no rows, no tapeInfo is added.
                            if (tapeSucCnt == resultValues.Count)
                            {
                                tapeOVVal = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                tapeOVVal = new ResultValue(ResultState.Critical);
                            }
                            tapeOVVal.addValue("succCnt", tapeSucCnt);
                            resultValues.ForEach(items =>
                            {
                                tapeOVVal.addValue("items", items);
                            });
                            result.addValue("tapeInfo",tapeOVVal);
                        }
                        //doing drive checks
                        DataTable dtDriveCheck = dbManager.sendSqlCommandV2(string.Format(TAPE_DRIVE_SQL_CMD), false);
                        // Drives follow the same pattern as tapes: per-drive values, a pass
                        // counter, and a driveInfo summary that is Ok only when all drives passed.
                        List<ResultValue> resultValuesDriveSummary = new List<ResultValue>();
                        int driveSucCnt = 0;
                        isTapeOk = true;
                        foreach (DataRow dr in dtDriveCheck.Rows)
                        {
                            isTapeOk = true;
                            ResultValue driveCheckResult = new ResultValue(ResultState.None);
                            string driveName = "Unknown LTO Drive";
                            if (!dr.IsNull("DriveName"))
                            {
                                driveName = dr["DriveName"].ToString();
                            }
                            driveCheckResult.addValue("name", driveName);
                            // A configured day limit compares the age of the last cleaning. With
                            // -1, the drive's CleaningNeededFlag decides instead, and the two
                            // tests never run together.
                            if (maxDaysSinceLastCleaning != -1)
                            {//check the cleaning 
                                if (!dr.IsNull("CleaningDateTime"))
                                {
                                    // ToLocalTime treats a value of unspecified kind as UTC, so
                                    // the stored time is taken as UTC before its age is measured
                                    // against local now.
                                    DateTime cleanDate = ((DateTime)dr["CleaningDateTime"]).ToLocalTime();
                                    var daysSinceClean = (DateTime.Now - cleanDate).TotalDays;
                                    // Math.Round to zero decimals uses banker's rounding. 30.6
                                    // days becomes 31, which exceeds a limit of 30, while 30.5
                                    // becomes 30 and passes.
                                    daysSinceClean = Math.Round(daysSinceClean, 0);
                                    result.MeasurementValues.setValue("DaysSinceLastCleaning " + driveName, daysSinceClean);
                                    if (daysSinceClean > maxDaysSinceLastCleaning)
                                    {
                                        result.State = ResultState.Critical;
                                        messag.AppendLine("--ERROR: Last cleaning of tape drive " + driveName + " was more than " + maxDaysSinceLastCleaning + " ago. Last cleaning has been done on " + cleanDate);
                                        driveCheckResult.addValue("cleanState", ResultState.Critical);
                                        isTapeOk = false;
                                        driveCheckResult.addValue("cleaningNeeded", 1);
                                    }
                                    else
                                    {
                                        driveCheckResult.addValue("cleanState", ResultState.Ok);
                                        messag.AppendLine("--OK: Last cleaning of tape drive " + driveName + " was more than " + maxDaysSinceLastCleaning + " ago. Last cleaning has been done on " + cleanDate);
                                    }

                                    //add all values to result for the customer.
                                    driveCheckResult.addValue("cleanDate", cleanDate.ToString());
                                    driveCheckResult.addValue("daysAgo", daysSinceClean);
                                    driveCheckResult.addValue("cleaningNeededState", ResultState.Ok);
                                }
                                else
                                {
                                    // A NULL cleaning time adds only INFO text. It leaves
                                    // cleanState unset and the drive counted as passing.
                                    messag.AppendLine("--INFO: No information about the last cleaning of tape drive " + driveName + " available");
                                }
                            }
                            else
                            {
                                // Only a flag that is exactly 1 fails. NULL or any other integer
                                // passes, and a non-integer column type throws into the outer
                                // catch.
                                if (!dr.IsNull("CleaningNeededFlag") && (int)(dr["CleaningNeededFlag"]) ==1)
                                {
                                    result.State = ResultState.Critical;
                                    messag.AppendLine("--ERROR: Tape drive " + driveName + " has reported that an cleaning is needed!");
                                    driveCheckResult.addValue("cleaningNeeded", 1);
                                    driveCheckResult.addValue("cleanState", ResultState.Critical);
                                    driveCheckResult.addValue("cleaningNeededState", ResultState.Critical);
                                    isTapeOk = false;
                                }
                            }
                            if (isTapeOk)
                                driveSucCnt++;
                            resultValuesDriveSummary.Add(driveCheckResult);
                        }
                        if (resultValuesDriveSummary.Count > 0)
                        {
                            ResultValue driveOVVal = null;
                            if (resultValuesDriveSummary.Count == driveSucCnt)
                            {
                                driveOVVal = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                driveOVVal = new ResultValue(ResultState.Critical);
                            }
                            driveOVVal.addValue("succCnt", driveSucCnt);
                            resultValuesDriveSummary.ForEach(items =>
                            {
                                driveOVVal.addValue("items", items);
                            });
                             result.addValue("driveInfo", driveOVVal);
                        }
                    }
                    // Still Ok here only if no check failed. noTapeErr then records the number of
                    // tape rows read, which may be 0.
                    if (result.State == ResultState.Ok)
                    {
                        messag.AppendLine("--OK: No tape related errors occured in the last 24 hours. (" + tapeCount.ToString() + " tape operations has been done)");
                        ResultValue rv = new ResultValue(ResultState.Ok);
                        rv.addValue("operations", tapeCount);
                        result.addValue("noTapeErr", rv);
                    }
                }
                catch (Exception ex)
                {
                    // Catches any exception from the queries, casts or result building. Values
                    // added before the failure stay in the result alongside unknownErr.
                    log4.Error("Tape funcs, execution process", ex);
                    result.State = ResultState.Critical;
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    messag.AppendLine("An unknown error has occured during the execution of our tape health check");
                }
                finally
                {
                    // Disconnects only an open connection. Errors while closing are swallowed, so
                    // they cannot change the outcome of the check.
                    if (dbManager != null && dbManager.IsConnected == true)
                    {
                        try
                        {
                            dbManager.dbDisconnect();
                        }
                        catch (Exception) { }
                    }
                }
            }
            // Set on every path, including the credential failure. It holds the header followed by
            // every INFO, ERROR and OK line in the order the checks ran.
            result.Message = messag.ToString();
            return result;
        }
    }
}
