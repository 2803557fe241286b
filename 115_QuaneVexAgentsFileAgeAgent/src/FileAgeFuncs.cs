/*
 * Performs the file age check itself. It parses the age threshold, optionally opens a network
 * share with the given credentials, and expands a wildcard path into a file list. It then compares
 * each file's creation, last write or last access time against the threshold. Each stage records
 * problems as named values on the Result and as lines in a text report, and the per-file loop runs
 * only if the state is still Ok after the earlier stages. getLatestFileName picks one file for the
 * latest mode, timeComparsion decides per file whether it is too old, and the report becomes the
 * result message.
 */
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.FileAgeAgent
{
    class FileAgeFuncs
    {
        /// <summary>
        /// Set by the UNC step when credentials are given, and kept on the instance after the call
        /// returns.
        /// </summary>
        NetworkShareAccesser netAccDir = null;
        /// <summary>
        /// Logs under the agent's type, so entries from this helper appear with the agent's logger
        /// name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(FileAgeAgent));

        /// <summary>
        /// Takes the Result from the agent and returns the same object. fileAgeClass selects
        /// create, change, or any other value, which the loop reads as last access time.
        /// </summary>
        public Result getFileAgeResult(string file, string fileAgeString, string fileAgeClass, bool fileDoesNotExistIsError, string checkMode, string username, string password, string domain, bool recursive, string ignoreFiletypesRaw, Result result)
        {
            StringBuilder builder = new StringBuilder();

            // Add a title and line
            builder.AppendLine("File Age Check");
            builder.AppendLine("------------------------------------");

            GenericTime fileAge = null;
            // Extensions to skip. They are compared with the lowercased extension of each file, so
            // entries only match when lowercase and with the leading dot, e.g. .tmp.
            List<string> ignoreFiletypes = QuaneVex.Agents.Helpers.OCC.OCCRemoteListParser.parseRemoteList(ignoreFiletypesRaw);
            try
            {
                // If the threshold text cannot be parsed, fileAge stays null; the Error state set
                // below keeps the file loop, which uses it, from running.
                fileAge = new GenericTime(fileAgeString);
                // The measurement is first seeded with the threshold expressed in hours.
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(fileAge.getAsHours(), MeasurementUnit.hours);
            }
            catch (Exception ex)
            {
                log4.Error("FileAge parsing chosen file Age String", ex);

                result.State = ResultState.Error;
                result.addValue("fileAgeParseErr", new ResultValue(ResultState.Error));
                builder.AppendLine("--ERROR: The entered file age comparism parameter is not valid! Please recheck your setting!");
            }

            // UNC ACCESS
            try
            {
                // Credentials are used only for UNC paths, and only when username, password and
                // domain are all non-empty; otherwise the path is read with the process's own
                // identity.
                if (NetworkShareAccesser.isUNCPath(file))
                {
                    try
                    {
                        if (username != string.Empty && password != string.Empty && domain != string.Empty)
                        {
                            string server = NetworkShareAccesser.getComputerFromUNCPath(file);
                            netAccDir = NetworkShareAccesser.Access(server, domain, username, password);

                            // A directory that still cannot be found after connecting is the cue
                            // to inspect the last error reported by the share access.
                            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(file)))
                            {
                                // Two codes are passed over with no error entry. Every other code
                                // sets Error, and three groups are mapped to their own result
                                // values.
                                int lastNSAErr = netAccDir.LastError;
                                // Error handling, see https://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx
                                if (lastNSAErr != 1219 && lastNSAErr != 85)
                                {
                                    // Case ERROR_ACCESS_DENIED, ERROR_LOGON_FAILURE, ERROR_BAD_DEV_TYPE
                                    switch (lastNSAErr)
                                    {
                                        case 5:
                                        case 1216:
                                        case 1326:
                                            builder.AppendLine("--ERROR: The given username password combination was not correct or the user has not the rights to access the given path!");
                                            result.addValue("uncPassErr", new ResultValue(ResultState.Error));
                                            break;
                                        // Case ERROR_INVALID_DRIVE
                                        case 1200:
                                        case 1203:
                                        case 67:
                                            builder.AppendLine("--ERROR: The given unc path seems not to be valid. Could not access path");
                                            result.addValue("badPath", new ResultValue(ResultState.Error));
                                            break;
                                        // Unrecognised codes keep the numeric code under errCode
                                        // so it reaches the result.
                                        default:
                                            builder.AppendLine("--ERROR: Unknown error occured while trying to connect to unc path. Last error was: " + lastNSAErr + "!. Please check the msdn article for more information http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx");
                                            ResultValue unknownUncErrOccured = new ResultValue(ResultState.Error);
                                            unknownUncErrOccured.addValue("errCode", lastNSAErr);
                                            result.addValue("uncUnknownErr", unknownUncErrOccured);
                                            break;
                                    }

                                    result.State = ResultState.Error;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures in the share step are only logged at Debug level and the check
                        // continues; a wrong path then shows up in the listing or existence steps.
                        log4.Debug("UNC Exception dir in File Age check: " + ex.ToString());
                    }
                }
            } catch (Exception)
            {
            }

            // Get all Files in the given path
            string[] fileNames = null;
            try
            {
                if (file.Contains("*") || file.Contains("?"))
                {
                    string tmpDir = Path.GetDirectoryName(file);
                    string tmpFile = Path.GetFileName(file);
                    // Subdirectories are searched only when recursive is true.
                    SearchOption opt = SearchOption.AllDirectories;
                    if (!recursive)
                        opt = SearchOption.TopDirectoryOnly;
                    fileNames = Directory.GetFiles(tmpDir, tmpFile, opt);
                }
                else
                {
                    fileNames = new string[] { file };
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission failures get their own value so they can be told apart from other
                // listing errors. Both cases leave fileNames null and set Error.
                log4.Error("File Age getting Files", ex);

                builder.AppendLine("---ERROR: Failure while receiving the file list (Permission denied). Please check if you have the sufficent rights to access this path/file!");
                result.State = ResultState.Error;
                result.addValue("fileListRightsErr", new ResultValue(ResultState.Error));
            }
            catch (Exception ex)
            {
                log4.Error("File Age getting Files", ex);

                builder.AppendLine("---ERROR: Failure while receiving the file list! Please contact the QuaneVex support and provide us with the necessary log files!");
                result.State = ResultState.Error;
                result.addValue("fileListErr", new ResultValue(ResultState.Error));
            }

            // The checks run only while the state is still Ok, which also means fileNames was
            // filled and fileAge was parsed.
            if (result.State == ResultState.Ok)
            {
                // Execute Checks
                try
                {
                    // Get the latest File
                    string latestFileName = getLatestFileName(file, fileNames, fileAgeClass);

                    // Count with others
                    int goodCount = 0, badCount = 0, overallCount = 0, ignoreCount = 0;
                    // Create Value lists
                    List<ResultValue> valLists = new List<ResultValue>();
                    // Entries are capped at 10 ignored files in ignLists. valLists holds at most
                    // 10 files within the limit, plus too-old files only while the shared bad
                    // counter is at 10 or below.
                    List<ResultValue> ignLists = new List<ResultValue>();

                    // Show Lists
                    foreach (string fileName in fileNames)
                    {
                        // Directory.GetFiles returns paths that already include the searched
                        // directory, and Path.Combine returns a rooted second argument unchanged,
                        // so for absolute paths fullName is the listed name.
                        string fullName = Path.Combine(Path.GetDirectoryName(file), fileName);
                        string fileN = Path.GetFileName(fileName);
                        string name = fileName;
                        string dirName = Path.GetDirectoryName(fileName);

                        // Ignored files are counted and skipped before the latest filter and the
                        // existence check, so they never count as good, bad or overall.
                        if (ignoreFiletypes != null && ignoreFiletypes.Contains(Path.GetExtension(fullName).ToLowerInvariant()))
                        {
                            // Only the first 10 ignored items are listed
                            if (ignoreCount < 10)
                            {
                                ResultValue ignoredFileValue = new ResultValue(ResultState.Ignored);
                                ignoredFileValue.addValue("path", fullName);
                                ignLists.Add(ignoredFileValue);
                            }
                            // ignoreCount keeps counting past 10 so the summary can report how
                            // many were left out.
                            ignoreCount++;
                            continue;
                        }


                        // Long directories are shortened for display only. An 80-character
                        // directory keeps its first 15 and last 35 characters around the [. . .]
                        // marker, giving 57 characters before the file name.
                        if (dirName.Length > 57)
                        {
                            string firstParts = dirName.Substring(0, 15);
                            string lastParts = dirName.Substring(dirName.Length - 35);

                            name = firstParts + "[. . .]" + lastParts + "\\" + fileN;
                        }

                        // In latest mode only the file chosen by getLatestFileName is checked,
                        // matched by comparing full path strings.
                        if (checkMode == "latest")
                        {
                            if (fullName != latestFileName)
                            {
                                // Skip this file, its not the newest
                                continue;
                            }
                        }

                        // Missing files raise badCount, which is shared with too-old files, so
                        // they also use up the 10 detailed slots; they are not added to
                        // overallCount.
                        if (!System.IO.File.Exists(fullName))
                        {
                            badCount++;

                            if (badCount <= 10)
                            {
                                ResultValue fileIsEmptyValue = new ResultValue(ResultState.Ignored);

                                // Without the error flag the entry stays Ignored and the report
                                // line is only informational.
                                if (fileDoesNotExistIsError)
                                {
                                    result.State = ResultState.Error;
                                    fileIsEmptyValue = new ResultValue(ResultState.Error);
                                    builder.AppendLine("--ERROR: File " + fileN + " doesn't exist");
                                }
                                else
                                {
                                    builder.AppendLine("--INFO: File " + fileN + " doesn't exist");
                                }

                                fileIsEmptyValue.addValue("file", fileN);
                                result.addValue("filesNotExist", fileIsEmptyValue);
                            }
                            continue;
                        }


                        // Any fileAgeClass other than create or change is read as last access time
                        // here.
                        DateTime time = DateTime.MinValue;
                        TimeSpan timeSpan;

                        // Try to get the needed time information
                        try
                        {
                            if (fileAgeClass.Equals("create"))
                            {
                                time = System.IO.File.GetCreationTime(fullName);
                            }
                            else if (fileAgeClass.Equals("change"))
                            {
                                time = System.IO.File.GetLastWriteTime(fullName);
                            }
                            else
                            {
                                time = System.IO.File.GetLastAccessTime(fullName);
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("File Age getting Filetime", ex);

                            builder.AppendLine("--ERROR: The file time property could not be accessed! Please make sure you have the necessary rights to access this file");
                            result.addValue("fileTimeErr", new ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                            // A time read failure stops the whole loop, leaving later files
                            // unchecked, and sets Error.
                            break;
                        }


                        // Get Time Difference between ref date and time
                        timeSpan = DateTime.Now - time;

                        // Add Data to Measurement Value List
                        result.MeasurementValues.setValue("File Age", Math.Round(timeSpan.TotalHours, 2));

                        // Age is local now minus the local file time. The File Age measurement set
                        // above is in hours rounded to two places, e.g. 49.456 is stored as 49.46,
                        // and it is written again for each checked file.
                        ResultValue measfileInfo = null;
                        // overallCount counts only files whose time was read; the summary compares
                        // it with goodCount.
                        overallCount++;
                        // A file is bad when its whole age in the threshold's unit reaches the
                        // threshold.
                        if (timeComparsion(timeSpan, fileAge))
                        {
                            badCount++;
                            // Report lines and entries are produced only while the shared bad
                            // counter is at 10 or below.
                            if (badCount <= 10)
                            {
                                builder.AppendLine("---Check on " + fileN);
                                result.State = ResultState.Error;
                                measfileInfo = new ResultValue(ResultState.Error);

                                // This branch records a date only for create, change and access;
                                // any other class value gets just the file name.
                                if (fileAgeClass.Equals("create"))
                                {
                                    builder.AppendLine("------Error: Creation Date is older as the given timespan");
                                    builder.AppendLine("-----------Creation Date: " + time.ToString());
                                    measfileInfo.addValue("create", time.ToString());
                                }
                                else if (fileAgeClass.Equals("change"))
                                {
                                    builder.AppendLine("------Error: Last change is older as the given timespan");
                                    builder.AppendLine("-----------Last Change Date: " + time.ToString());
                                    measfileInfo.addValue("change", time.ToString());
                                }
                                else if (fileAgeClass.Equals("access"))
                                {
                                    builder.AppendLine("------Error: Last access is older as the given timespan");
                                    builder.AppendLine("-----------Last Access Date: " + time.ToString());
                                    measfileInfo.addValue("access", time.ToString());
                                }
                                measfileInfo.addValue("file", name);
                                valLists.Add(measfileInfo);
                            }
                        }
                        else
                        {
                            goodCount++;
                            // Likewise, only the first 10 files within the limit are listed.
                            if (goodCount <= 10)
                            {
                                measfileInfo = new ResultValue(ResultState.Ok);

                                builder.AppendLine("---Check on " + fileN);
                                if (fileAgeClass.Equals("create"))
                                {
                                    builder.AppendLine("------OK: Creation Date is younger than the given timespan");
                                    builder.AppendLine("-----------Creation Date: " + time.ToString());
                                    measfileInfo.addValue("create", time.ToString());
                                }
                                else if (fileAgeClass.Equals("change"))
                                {
                                    builder.AppendLine("------OK: Last change is younger than the given timespan");
                                    builder.AppendLine("-----------Last Change Date: " + time.ToString());
                                    measfileInfo.addValue("change", time.ToString());

                                }
                                else
                                {
                                    builder.AppendLine("------OK: Last access is younger than the given timespan");
                                    builder.AppendLine("-----------Last Access Date: " + time.ToString());
                                    measfileInfo.addValue("access", time.ToString());
                                }
                                measfileInfo.addValue("file", name);
                                valLists.Add(measfileInfo);

                            }
                        }

                    }
                    // An empty list can only come from a wildcard search with no match, since a
                    // plain path always yields one entry.
                    if (fileNames.Length == 0)
                    {
                        ResultValue fileNoValue = new ResultValue(ResultState.Ignored);
                        if (fileDoesNotExistIsError)
                        {
                            result.State = ResultState.Error;
                            fileNoValue = new ResultValue(ResultState.Error);

                            builder.AppendLine("--ERROR: No files have been found in the given directory");
                        }
                        else
                        {
                            builder.AppendLine("--INFO: No files have been found in the directory, but ignoring this true setting");
                        }

                        result.addValue("fileNotFound", fileNoValue);
                    }
                    else if (valLists.Count > 0)
                    {
                        // The overview entry is built only when some file was listed. It is Error
                        // whenever a file whose time was read was too old, e.g. 12 read and 11
                        // good gives succCnt 11, totalCnt 12 and Error.
                        ResultValue fileOVVal = new ResultValue();

                        if (goodCount != overallCount)
                        {
                            result.State = ResultState.Error;
                            fileOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            fileOVVal = new ResultValue(ResultState.Ok);
                        }

                        fileOVVal.addValue("succCnt", goodCount);
                        fileOVVal.addValue("totalCnt", overallCount);

                        // All collected entries are attached under the same key, items.
                        valLists.ForEach(item =>
                        {
                            fileOVVal.addValue("items", item);
                        });

                        result.addValue("fileList", fileOVVal);
                    }


                    if (ignLists.Count > 0)
                    {
                        ResultValue fileIgnVal = new ResultValue(ResultState.Ignored);
                        fileIgnVal.addValue("ignoreCnt", ignoreCount);
                        // more holds the ignored files beyond the 10 listed, e.g. 13 ignored gives
                        // more 3.
                        if (ignoreCount > 10)
                        {
                            fileIgnVal.addValue("more", ignoreCount - 10);
                        }
                        ignLists.ForEach(item =>
                        {
                            fileIgnVal.addValue("items", item);
                        });

                        result.addValue("fileIgn", fileIgnVal);
                    }

                }
                catch (Exception ex)
                {
                    log4.Error("File Age, unknownErr", ex);

                    // An unexpected failure during the checks keeps the report gathered so far and
                    // adds an unknownErr value.
                    builder.AppendLine("Unknown error occured while execution our File age check!");
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }

            // The report becomes the message in every case, including after early errors.
            result.Message = builder.ToString();

            return result;
        }

        /// <summary>
        /// Returns the full path of the file with the newest time of the chosen kind. Ties keep the
        /// earlier file, and an empty list returns an empty string. Times are read for every listed
        /// name, including ignored extensions. For a class other than create, change or access
        /// every time stays MinValue, so the first branch matches on each pass and the last file in
        /// the list wins.
        /// </summary>
        private string getLatestFileName(string filePath, string[] fileNames, string fileAgeClass)
        {
            string latestFilename = string.Empty;

            DateTime latestDate = DateTime.MinValue;

            foreach (string fileName in fileNames)
            {
                string fullName = System.IO.Path.Combine(Path.GetDirectoryName(filePath), fileName);
                DateTime time = DateTime.MinValue;

                if (fileAgeClass.Equals("create"))
                {
                    time = System.IO.File.GetCreationTime(fullName);
                }
                else if (fileAgeClass.Equals("change")) {
                    time = System.IO.File.GetLastWriteTime(fullName);
                }
                else if (fileAgeClass.Equals("access"))
                {
                    time = System.IO.File.GetLastAccessTime(fullName);
                }

                // MinValue marks that nothing is stored yet, so the first file always takes the
                // slot.
                if (latestDate == DateTime.MinValue)
                {
                    latestDate = time;
                    latestFilename = fullName;
                }
                else if (latestDate < time)
                {
                    latestDate = time;
                    latestFilename = fullName;
                }
            }

            return latestFilename;

        }

        /// <summary>
        /// Returns true when the file is at least as old as the threshold, comparing truncated
        /// whole units: minutes for the min unit, otherwise hours, days or months chosen by the
        /// unit text. Any other unit returns false, so the file counts as good.
        /// </summary>
        private bool timeComparsion(TimeSpan timeSpan, GenericTime fileAge)
        {
            if (fileAge.Unit == MeasurementUnit.min)
            {
                // The cast drops the fraction, so 59.9 minutes counts as 59.
                if ((int)timeSpan.TotalMinutes >= fileAge.getAsMinutes())
                {
                    return true;
                }
                return false;
            }
            else if (fileAge.UnitAsString.Equals("hours"))
            {
                if ((int)timeSpan.TotalHours >= fileAge.getAsHours())
                {
                    return true;
                }
                return false;
            }
            else if (fileAge.UnitAsString.Equals("days"))
            {
                // A file 47.9 hours old against a 2 day threshold has 1.99 days, truncated to 1,
                // so it is still within the limit.
                if ((int)timeSpan.TotalDays >= fileAge.getAsDays())
                {
                    return true;
                }
                return false;
            }
            else if (fileAge.UnitAsString.Equals("months"))
            {
                // Months are whole days divided by 30 with integer division, so 65 days is 2
                // months and 89 days is still 2.
                if (((int)timeSpan.TotalDays / 30) >= fileAge.getAsMonths())
                {
                    return true;
                }
                return false;
            }
            return false;
        }
    }
}
