/*
 * Runs one keyword check over one or more log files and returns a filled Result whose Message is
 * the text report collected in oldMessage. getLogKeywordInformation is the entry point. It parses
 * the option lists, validates the configuration, restores change-tracking state from the SensorDB,
 * opens a UNC connection when credentials are given, and resolves the file list through wildcards,
 * recursive search and the newest/oldest filter. It then hands off to the whole-file mode or the
 * lines mode; both read matches from LogAnalyser.findMatchingLines, cap how many entries they
 * report, can flag files whose last write is too old, and write their tracking dictionaries back
 * to the SensorDB. The tracking dictionaries are instance fields, so they carry over between calls
 * on the same instance even when no SensorDB is passed.
 */
using log4net;
using Newtonsoft.Json;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.Helpers.Windows.LogAnalyser;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.UltimateLogSensorAgent
{
    /// <summary>
    /// this class contains all the logic for the ultimate log sensor
    /// </summary>
    public class UltimateLoggerFuncs
    {
        /// <summary>
        /// The logger is obtained for the agent type, so messages from this class are written under
        /// the agent's logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(UltimateLogSensorAgent));
        /// <summary>
        /// Assigned only when the log path is a UNC path and both username and password are
        /// non-empty.
        /// </summary>
        private NetworkShareAccesser netAccDir = null;


        // Used for "change" options

        Dictionary<string, long> baseFileNumbers = new Dictionary<string, long>();
        /// <summary>
        /// Line counts per file path for lines mode. compareFileNumbers holds the counts from the
        /// most recent run in which a file was new or grew, and baseFileNumbers holds the counts
        /// from the run before that. Matching lines at or after the base count are the ones
        /// reported. Both are stored under the keys "basefileWithLineCount" and
        /// "compfileWithLineCount".
        /// </summary>
        Dictionary<string, long> compareFileNumbers = new Dictionary<string, long>();

        /// <summary>
        /// SHA hashes per file path for whole-file mode, paired the same way: compare holds the
        /// latest changed set and base holds the one before it. Both are stored as JSON under
        /// "baseFileHashes" and "compareFileHashes".
        /// </summary>
        Dictionary<string, string> baseFileHashes = new Dictionary<string, string>();
        Dictionary<string, string> compareFileHashes = new Dictionary<string, string>();

        /// <summary>
        /// Set on each call from the db argument; when it is null nothing is loaded or saved, and
        /// the dictionaries keep their in-memory values.
        /// </summary>
        private SensorDB db = null;

        /// <summary>
        /// Shared report buffer that the mode methods append to; getLogKeywordInformation copies it
        /// into result.Message at the end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Calls all the functions that are necessary to get the result of the ultimate log check
        /// </summary>
        /// <param name="logName">The name of the log to check</param>
        /// <param name="kindOfCheck">The kind of check to perform</param>
        /// <param name="wildcardOptionsRaw">The options that were defined for the log (only used if the logname contains a wildcard)</param>
        /// <param name="badKeysRaw">The negative keywords</param>
        /// <param name="posKeysRaw">The positive keywords</param>
        /// <param name="fileDoesNotExistIsError">Define if if a non existing/empty log file should lead to an error state</param>
        /// <param name="fileAgeRaw">The maximum unmodified time of the log in the form of X seconds/minutes/hours/days. Everything above this lead to an error state</param>
        /// <param name="username">The username for the unc path</param>
        /// <param name="password">The password for the unc path</param>
        /// <param name="db">The DB to save states (needed for the option "only if changed")</param>
        /// <param name="maxOutputLines">The maximum number of lines the ultimate log analyser may deliver per log.</param>
        /// <param name="result">The (empty) result to fill</param>
        /// <returns>Returns, hopefully, the values the were entered for the agent and additional debug information</returns>
        public Result getLogKeywordInformation(string logName, string kindOfCheck, string wildcardOptionsRaw, string badKeysRaw, string posKeysRaw, bool fileDoesNotExistIsError, string fileAgeRaw, string username, string password, SensorDB db, int maxOutputLines, Result result)
        {
            // The report text is rebuilt on every call, while the tracking dictionaries are
            // deliberately not reset here.
            this.oldMessage = new StringBuilder();
            this.oldMessage.AppendLine("Ultimate Keyword Analyse Overview");
            this.oldMessage.AppendLine("-------------------------------------------------------");
            List<string> badKeywords = new List<string>();
            List<string> posKeywords = new List<string>();
            List<string> wildcardOptions = new List<string>();
            this.db = db;
            // A 0-day value is what both mode methods compare against before running the age
            // check. It stays in place when fileAgeRaw contains "notchecked" or when parsing
            // throws.
            GenericTime fileAge = new GenericTime(0, MeasurementUnit.days);
            try
            {
                wildcardOptions = OCCRemoteListParser.parseRemoteList(wildcardOptionsRaw);
                badKeywords = OCCRemoteListParser.parseRemoteList(badKeysRaw);
                posKeywords = OCCRemoteListParser.parseRemoteList(posKeysRaw);
                // A bad age string only marks the result as an error and adds fileAgeInvalid. The
                // remaining checks still run, so every configuration error shows up in the same
                // report.
                try
                {
                    if (!fileAgeRaw.Contains("notchecked"))
                    {
                        fileAge = new GenericTime(fileAgeRaw);
                    }
                }
                catch (Exception)
                {
                    result.State = ResultState.Error;
                    this.oldMessage.AppendLine("--ERROR: The selected file age seems to be invalid! Please re-check the setting!");
                    result.addValue("fileAgeInvalid", new ResultValue(ResultState.Error));
                }

                // None of these configuration checks returns early; each sets the error state and
                // adds its own key, and the later gate on result.State skips all file work.
                if (badKeywords.Count == 0 && posKeywords.Count == 0)
                {
                    result.State = ResultState.Error;
                    this.oldMessage.AppendLine("--ERROR: No criteria defined! Either define an positive or negative keyword (or of course both)");
                    result.addValue("noKeywordSet", new ResultValue(ResultState.Error));
                }
                if (kindOfCheck == "lastKeywordStanding")
                {
                    // The last-keyword mode compares the newest positive against the newest
                    // negative match, so it needs at least one keyword of each kind.
                    if (badKeywords.Count == 0 || posKeywords.Count == 0)
                    {
                        result.State = ResultState.Error;
                        this.oldMessage.AppendLine("--ERROR: If you want to use the option 'last keyword standing' you need to specifiy both negative and positive keywords");
                        result.addValue("lastKeywordConfigErr", new ResultValue(ResultState.Error));
                    }
                }
                // Both options together are rejected here, which guarantees that at most one of
                // the newest/oldest filters further down takes effect.
                if (wildcardOptions.Contains("newest") && wildcardOptions.Contains("oldest"))
                {
                    result.State = ResultState.Error;
                    this.oldMessage.AppendLine("--ERROR: You can not choose the option oldest and newest at the same time! Please correct your wildcard option to either one of those values!");
                    result.addValue("wildcardConfigErr", new ResultValue(ResultState.Error));
                }

                // Each stored value is loaded only when its string is non-empty; otherwise the
                // dictionary keeps whatever this instance held from an earlier call.
                if (this.db != null)
                {
                    string bfh = this.db.readFromDB("baseFileHashes");
                    if (!string.IsNullOrEmpty(bfh))
                    {
                        this.baseFileHashes = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(bfh);
                    }
                    string cfh = this.db.readFromDB("compareFileHashes");
                    if (!string.IsNullOrEmpty(cfh))
                    {
                        this.compareFileHashes = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(cfh);
                    }
                    string bfn = this.db.readFromDB("basefileWithLineCount");
                    // Only the line-count JSON is guarded here. A malformed hash JSON falls
                    // through to the outer catch and is reported as unknownErr.
                    try
                    {
                        if (!string.IsNullOrEmpty(bfn))
                        {
                            this.baseFileNumbers = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, long>>(bfn);
                        }

                        string cfn = this.db.readFromDB("compfileWithLineCount");
                        if (!string.IsNullOrEmpty(cfn))
                        {
                            this.compareFileNumbers = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, long>>(cfn);
                        }
                    }
                    catch (JsonReaderException e)
                    {
                        log4.Debug("Error in getting last lines: " + e.Message);
                        log4.Debug("Reset all linecounters to 0");
                        // Rebuilds the counters with 0 for every path known from the hash
                        // dictionaries, so those files are read again from the start.
                        foreach (var fl in this.baseFileHashes)
                        {
                            this.baseFileNumbers.Add(fl.Key, 0);
                        }
                        foreach (var fl in this.compareFileHashes)
                        {
                            this.compareFileNumbers.Add(fl.Key, 0);
                        }
                    }
                }

                // Proceeds only while result.State is still Ok, so any configuration error above
                // skips file access entirely.
                if (result.State == ResultState.Ok)
                {
                    try
                    {
                        // Credentials are used only for UNC paths, and only when both the username
                        // and the password are non-empty.
                        if (NetworkShareAccesser.isUNCPath(logName) && username != string.Empty && password != string.Empty)
                        {
                            string ComputerName = NetworkShareAccesser.getComputerFromUNCPath(logName);
                            string domain = string.Empty;
                            // Example: "DOM\svc" gives domain "DOM" and user "svc", and "svc@DOM"
                            // gives user "svc" and domain "DOM". Only the first two parts of the
                            // split are used. A name with neither separator keeps an empty domain.
                            if (username.Contains("\\"))
                            {
                                string[] splitUserName = username.Split(new string[] { "\\" }, StringSplitOptions.None);
                                username = splitUserName[1].ToString();
                                domain = splitUserName[0].ToString();
                            }
                            else if (username.Contains("@"))
                            {
                                string[] splitUserName = username.Split(new string[] { "@" }, StringSplitOptions.None);
                                username = splitUserName[0].ToString();
                                domain = splitUserName[1].ToString();
                            }

                            this.netAccDir = NetworkShareAccesser.Access(ComputerName, domain, username, password);

                            // The connection is tested by checking whether the log's folder is
                            // reachable. LastError is inspected only when that check fails.
                            if (!Directory.Exists(Path.GetDirectoryName(logName)))
                            {
                                int lastError = this.netAccDir.LastError;

                                // Codes 1219 and 85 produce no error entry here; every other code
                                // ends in one of the three error entries below.
                                if (lastError != 1219 && lastError != 85)
                                {
                                    //access deniend 
                                    if (lastError == 5 || lastError == 1216 || lastError == 1326)
                                    {
                                        this.oldMessage.AppendLine("--ERROR: The given username password combination was not correct or the user has not the rights to access the given path!");
                                        result.addValue("uncPassErr", new ResultValue(ResultState.Error));
                                        result.State = ResultState.Error;
                                    }
                                    //path not found
                                    else if (lastError == 67 || lastError == 1200 || lastError == 1203)
                                    {
                                        this.oldMessage.AppendLine("--ERROR: The given unc path seems not to be valid. Could not access path");
                                        result.addValue("badPath", new ResultValue(ResultState.Error));
                                        result.State = ResultState.Error;
                                    }
                                    else
                                    {
                                        // Codes that match neither group are reported with the raw
                                        // value under errCode, so the caller can still tell them
                                        // apart.
                                        this.oldMessage.AppendLine("--ERROR: Unknown error occured while trying to connect to unc path. Last error was: " + lastError.ToString() + "!. Please check the msdn article for more information http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx");
                                        ResultValue uncUnkownErr = new ResultValue(ResultState.Error);
                                        uncUnkownErr.addValue("errCode", lastError);
                                        result.addValue("uncUnkownErr", uncUnkownErr);
                                        result.State = ResultState.Error;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception while splitting the user name or connecting becomes
                        // permErr, and the state change skips the file stage below.
                        this.oldMessage.AppendLine("--ERROR: An access to the given file(s) was not possible!");
                        log4.Debug("UltimateLogSensor , permission to file failed!", e);
                        result.State = ResultState.Error;

                        ResultValue permErr = new ResultValue(ResultState.Error);
                        result.addValue("permErr", permErr);
                    }

                    // The file stage runs only when the UNC step did not set an error.
                    if (result.State == ResultState.Ok)
                    {
                        try
                        {
                            string[] fileNames = new string[0];

                            // the wildcard part checks what file(s) to use
                            if (logName.Contains("*") || logName.Contains("?"))
                            {
                                // The directory part locates the search, and the file-name part is
                                // the pattern passed to Directory.GetFiles. The search stays at
                                // the top level unless the wildcard options contain "recursive".
                                string directory = Path.GetDirectoryName(logName);
                                string fileName = Path.GetFileName(logName);
                                SearchOption so = SearchOption.AllDirectories;
                                if (!wildcardOptions.Contains("recursive"))
                                {
                                    so = SearchOption.TopDirectoryOnly;
                                }
                                // A missing directory leaves fileNames empty, and so does a plain
                                // path to a file that does not exist.
                                if (Directory.Exists(directory))
                                {
                                    fileNames = Directory.GetFiles(directory, fileName, so);
                                }
                            }
                            else if (File.Exists(logName))
                            {
                                fileNames = new string[] { logName };
                            }

                            // if one or more files exists, a file can be filtered by file attributes (old/new/ect.)
                            if (wildcardOptions.Contains("newest"))
                            {
                                // Files are ordered by last write time ("change"). If the filter
                                // returns an empty string, the full list is kept.
                                string newestFileName = this.getFilteredFileName(logName, fileNames, "change", "newest");
                                if (!String.IsNullOrEmpty(newestFileName))
                                {
                                    fileNames = new string[] { newestFileName };
                                }
                            }
                            if (wildcardOptions.Contains("oldest"))
                            {
                                string oldestFile = this.getFilteredFileName(logName, fileNames, "change", "oldest");
                                if (!String.IsNullOrEmpty(oldestFile))
                                {
                                    fileNames = new string[] { oldestFile };
                                }
                            }

                            // "whole" and "lastKeywordStanding" judge each file as a whole. Any
                            // other kindOfCheck value runs lines mode.
                            bool wholeFileMode = false;
                            if (kindOfCheck == "whole" || kindOfCheck == "lastKeywordStanding")
                            {
                                wholeFileMode = true;
                            }

                            // With no files, neither mode runs, so no age check is done and no
                            // tracking state is saved. Only the filesNotFnd entry is added, as an
                            // error or as info depending on fileDoesNotExistIsError.
                            if (fileNames.Length == 0)
                            {
                                if (fileDoesNotExistIsError)
                                {
                                    result.State = ResultState.Error;
                                    this.oldMessage.AppendLine("---ERROR: No file(s) found!");
                                    result.addValue("filesNotFnd", new ResultValue(ResultState.Error));
                                }
                                else
                                {
                                    this.oldMessage.AppendLine("---INFO: No file(s) found!");
                                    result.addValue("filesNotFnd", new ResultValue(ResultState.Info));
                                }
                            }
                            else if (wholeFileMode)
                            {
                                result = this.checkLogfilesWithWholeMode(fileNames, badKeywords, posKeywords, fileAge, kindOfCheck, maxOutputLines, result);
                            }
                            else
                            {
                                result = this.checkLogfilesWithLinesMode(fileNames, badKeywords, posKeywords, fileAge, maxOutputLines, result);
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions from file resolution or from either mode land here as
                            // unknownErr, with the full exception in the error log.
                            log4.Error("Ultimate Log Sensor, funcs, logic error", e);
                            this.oldMessage.AppendLine("An unknown error occured during the execution of our Ultimate Log Sensor check");
                            result.addValue("unknownErr", new ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches everything else, including malformed list or hash input, and reports it
                // as unknownErr.
                log4.Error("Ultimate Log Sensor, funcs, exec", e);
                this.oldMessage.AppendLine("An unknown error occured during the execution of our Ultimate Log Sensor check");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            // Message is set on every path, including after exceptions, so the caller always
            // receives the report text.
            result.Message = this.oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Wenn mindestens ein negatives Keyword matcht -> Fehler
        /// Wenn nur positiv und nur negativ, kein negatiertes Keyword matcht -> Fehler
        /// Wenn nur positiv und nur negativ, kein negatives Keyword matcht aktuellsten positiv prüfen -> Fehler vs. kein Fehler
        /// Wenn nur negativ und positiv -> Fehler
        /// Wenn kein Keyword -> Fehler
        /// Wenn Datei älter als X -> Fehler
        /// </summary>
        /// <param name="fileNames"></param>
        /// <param name="badKeywords"></param>
        /// <param name="posKeywords"></param>
        /// <param name="fileAge"></param>
        /// <returns></returns>
        private Result checkLogfilesWithWholeMode(string[] fileNames, List<string> badKeywords, List<string> posKeywords, GenericTime fileAge, string kindOfCheck, int maxOutputLines, Result result)
        {
            // allLines maps each path to its FileData. When it is empty, control goes to the
            // branch below that reports every file as having no matches.
            Dictionary<string, FileData> allLines = LogAnalyser.findMatchingLines(fileNames, posKeywords, badKeywords, true, true);
            this.oldMessage.AppendLine("--Found " + allLines.Count + " file(s) with matching keywords!");
            ResultValue logOverview = new ResultValue(ResultState.Info);

            int filesChecked = 0;
            this.oldMessage.AppendLine("");
            this.oldMessage.AppendLine("File Overview");
            this.oldMessage.AppendLine("-----------------------------------");
            // Both counters are shared across all files. Once either one passes 16, further
            // entries of that kind are left out of both the text and the result values.
            int okCnt = 0;
            int badCnt = 0;

            //save the file hash...
            Dictionary<string, string> fileHashes = new Dictionary<string, string>();
            List<string> changedFiles = new List<string>();
            try
            {
                //...only if the result is ok
                fileHashes = Hashing.createSH1HashForMultipleFiles(new List<string>(fileNames));
                // The hash pair shifts only when some file's hash differs from compareFileHashes.
                // Trace: on run 1 compare is empty, so base becomes {} and compare becomes H1. Run
                // 2 has no change and nothing shifts. On run 3, where only file a changed, base
                // becomes H1 and compare becomes H3.
                List<string> currentChangedFiles = this.getChangedFiles(fileNames, fileHashes, this.compareFileHashes);
                if (currentChangedFiles.Count > 0)
                {
                    this.baseFileHashes = this.compareFileHashes;
                    this.compareFileHashes = fileHashes;
                }
                // changedFiles compares compare against base, so it keeps naming the files from
                // the last change until another change shifts the pair. In the trace it lists
                // every file on runs 1 and 2 and only a on run 3.
                changedFiles = this.getChangedFiles(fileNames, this.compareFileHashes, this.baseFileHashes);
            }
            catch (Exception e)
            {
                // A hashing failure is logged only; changedFiles then stays empty, which lets
                // every file through the no-match branch.
                log4.Debug("UltimateLog Sensor, init creating hashes failed!!", e);
            }

            if (allLines.Count > 0)
            {
                List<ResultValue> resultValues = new List<ResultValue>();
                int succCnt = 0;
                foreach (KeyValuePair<string, FileData> file in allLines)
                {
                    ResultValue fileVal = new ResultValue(ResultState.Info);

                    bool errorState = false;

                    // A file without matching lines is OK when no positive keywords are set, or
                    // when both kinds are set outside last-keyword mode. Example: with positive
                    // keywords only, "has no keywords" is an error; with negative keywords only,
                    // it is OK.
                    if (file.Value.Lines.Count == 0)
                    {
                        //okbehavior
                        if (posKeywords.Count == 0 || (posKeywords.Count > 0 && badKeywords.Count > 0 && kindOfCheck != "lastKeywordStanding"))
                        {
                            okCnt++;
                            // The continue skips adding fileVal to resultValues, so files beyond
                            // the cap are also left out of the succCnt comparison.
                            if (okCnt > 16)
                            {
                                continue;
                            }
                            this.oldMessage.AppendLine("--OK: " + file.Key + " has no keywords");
                            fileVal.addValue("notFound", ResultState.Ok);
                        }
                        else
                        {
                            badCnt++;
                            if (badCnt > 16)
                            {
                                continue;
                            }
                            log4.Debug(file.Key + " increased badCnt no keyword");
                            this.oldMessage.AppendLine("--ERROR: " + file.Key + " has no keywords");
                            result.State = ResultState.Error;
                            fileVal.addValue("notFound", ResultState.Error);
                            errorState = true;
                        }
                    }
                    else
                    {
                        // Limits the reported lines to at most maxOutputLines and also counts the
                        // positive and negative matches.
                        LineResult lines = this.getRelevantLine(file.Value.Lines, maxOutputLines);
                        if (kindOfCheck == "lastKeywordStanding" && lines.relevantLines.Count > 0)
                        {
                            LineResult newLines = new LineResult();

                            LineInfo lastInfo = lines.relevantLines.First.Value;
                            foreach (LineInfo val in lines.relevantLines)
                            {
                                if (val.LineNumber > lastInfo.LineNumber)
                                {
                                    lastInfo = val;
                                }
                            }
                            newLines.relevantLines.AddLast(lastInfo);
                            if (lastInfo.IsPositive)
                            {
                                newLines.posLines++;
                            }
                            else
                            {
                                newLines.negLines++;
                            }
                            lines = newLines;
                        }

                        // Counts files that have at least one matching line. It becomes filesCnt
                        // in logOverview.
                        filesChecked++;
                        //okbehavior
                        foreach (LineInfo lineInfo in lines.relevantLines)
                        {
                            ResultValue filteredLine = null;
                            if (lineInfo.IsPositive)
                            {
                                // The Ok value is created before the cap check, but past the cap
                                // it is simply dropped.
                                filteredLine = new ResultValue(ResultState.Ok);
                                okCnt++;
                                if (okCnt > 16)
                                {
                                    continue;
                                }
                                this.oldMessage.AppendLine("--OK: " + file.Key + " has positive keywords");
                            }
                            else
                            {
                                // Negative lines set the error state before the cap check, so a
                                // bad line past the cap still fails both the file and the result.
                                filteredLine = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                errorState = true;
                                badCnt++;
                                if (badCnt > 16)
                                {
                                    continue;
                                }
                                log4.Debug(file.Key + " increased badCnt negative keyword");
                                this.oldMessage.AppendLine("--ERROR: " + file.Key + " has bad keywords");
                            }
                            string value = lineInfo.Line;
                            // Example: a 350-character line is stored and printed as its first 200
                            // characters.
                            if (value.Length > 200) { value = value.Substring(0, 200); }
                            this.oldMessage.AppendLine("------Line (" + lineInfo.LineNumber + "): " + value);
                            this.oldMessage.AppendLine();
                            filteredLine.addValue("line", value);
                            filteredLine.addValue("lnNmbr", lineInfo.LineNumber);
                            fileVal.addValue("lines", filteredLine);
                        }
                    }

                    fileVal.addValue("file", file.Key);
                    // A file counts as successful only when none of its reported or capped lines
                    // was negative and it was not judged an error for having no match.
                    if (!errorState)
                    {
                        succCnt++;
                    }
                    resultValues.Add(fileVal);
                }

                if (resultValues.Count > 0)
                {
                    ResultValue fileOVVal = null;
                    // The overview is Error as soon as one listed file failed; in that case
                    // result.State is forced to Error as well.
                    if (succCnt != resultValues.Count)
                    {
                        result.State = ResultState.Error;
                        fileOVVal = new ResultValue(ResultState.Error);
                    }
                    else
                    {
                        fileOVVal = new ResultValue(ResultState.Ok);
                    }
                    fileOVVal.addValue("succCnt", succCnt);
                    resultValues.ForEach(delegate (ResultValue item)
                    {
                        fileOVVal.addValue("items", item);
                    });
                    result.addValue("fileOverview", fileOVVal);

                }

            }
            else
            {
                // Reached when no file had a single match. Each file is then judged only by the
                // keyword configuration.
                List<ResultValue> resultValues = new List<ResultValue>();
                int succCnt = 0;
                foreach (string file in fileNames)
                {
                    // Files are filtered by changedFiles, and an empty changedFiles lets every
                    // file through. Following the hash trace, the first runs list all files, while
                    // after a partial change only the changed ones are listed.
                    if (changedFiles.Count <= 0 || changedFiles.Contains(file))
                    {
                        ResultValue fileVal = null;
                        //keine positiven Keywords angegeben, überall wo kein Keyword vorkommt ist ok.
                        // positive und negative Keywords angegeben -> wo kein Keyword vorkommt ist ok.
                        if (posKeywords.Count == 0 || (posKeywords.Count > 0 && badKeywords.Count > 0))
                        {
                            fileVal = new ResultValue(ResultState.Ok);
                            okCnt++;
                            // This branch caps at 15. succCnt is raised only for OK files under
                            // the cap, so capped files are left out of both items and succCnt.
                            if (okCnt > 15)
                            {
                                continue;
                            }
                            succCnt++;
                        }
                        else
                        {
                            // Only positive keywords were configured and none matched, which
                            // counts as an error for each listed file.
                            result.State = ResultState.Error;
                            fileVal = new ResultValue(ResultState.Error);
                            badCnt++;
                            if (badCnt > 15)
                            {
                                continue;
                            }
                        }

                        fileVal.addValue("file", file);
                        resultValues.Add(fileVal);
                    }
                }

                if (resultValues.Count > 0)
                {
                    ResultValue fileOVVal = null;
                    if (succCnt != resultValues.Count)
                    {
                        result.State = ResultState.Error;
                        fileOVVal = new ResultValue(ResultState.Error);
                    }
                    else
                    {
                        fileOVVal = new ResultValue(ResultState.Ok);
                    }
                    fileOVVal.addValue("succCnt", succCnt);
                    resultValues.ForEach(delegate (ResultValue item)
                    {
                        fileOVVal.addValue("items", item);
                    });
                    result.addValue("wholeFileTable", fileOVVal);
                }
            }

            // fileAge is compared with a fresh 0-day value through GenericTime's != operator. When
            // they differ, every path in fileNames is checked, including files without matches.
            GenericTime defaultFileAge = new GenericTime(0, MeasurementUnit.days);
            if (fileAge != defaultFileAge)
            {
                // badCnt is reused, so the first 15 too-old files are recorded. The first one
                // already sets result.State to Error, so any too-old file fails the result.
                badCnt = 0;
                StringBuilder oldFiles = new StringBuilder();
                foreach (string file in fileNames)
                {
                    DateTime changeTime = File.GetLastWriteTime(file);
                    if (this.isFileTooOld(fileAge, changeTime))
                    {
                        badCnt++;
                        if (badCnt <= 15)
                        {
                            ResultValue oldFile = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                            oldFile.addValue("ageState", ResultState.Error);
                            oldFiles.AppendLine("--ERROR: Last write time of " + file + "is " + changeTime.ToString());
                            oldFile.addValue("lastWriteTime", changeTime.ToString());
                            oldFile.addValue("file", file);
                            // Each too-old file is added separately under the same "oldFiles" key.
                            result.addValue("oldFiles", oldFile);
                        }
                    }

                }
                // The "Old Files Overview" section is written only when at least one file was too
                // old.
                if (oldFiles.ToString() != String.Empty)
                {
                    this.oldMessage.AppendLine();
                    this.oldMessage.AppendLine("Old Files Overview");
                    this.oldMessage.AppendLine("------------------------------------------");
                    this.oldMessage.AppendLine(oldFiles.ToString());
                }
            }

            try
            {
                // Saves the possibly shifted hash pair for the next run. Serialization or storage
                // errors are only logged.
                if (this.db != null)
                {
                    string bfh = JsonConvert.SerializeObject(this.baseFileHashes);
                    this.db.saveInDB("baseFileHashes", bfh);
                    bfh = JsonConvert.SerializeObject(this.compareFileHashes);
                    this.db.saveInDB("compareFileHashes", bfh);
                }
            }
            catch (Exception e)
            {
                log4.Debug("UltimateLog Sensor, creating hashes failed!!", e);
            }

            // finish logOverview
            logOverview.addValue("filesCnt", filesChecked);
            // In whole-file mode, logOverview keeps its Info state and carries only filesCnt.
            result.addValue("logOverview", logOverview);

            return result;
        }

        /// <summary>
        /// Returns the paths from fileNames whose hash in newHashes is non-empty and differs from
        /// their hash in oldHashes, where a missing old entry counts as an empty string. Example:
        /// new {a:h2, b:h1} and old {a:h1, b:h1} give [a]. oldHashes may be null, but newHashes
        /// must not be.
        /// </summary>
        private List<string> getChangedFiles(string[] fileNames, Dictionary<string, string> newHashes, Dictionary<string, string> oldHashes)
        {
            List<string> res = new List<string>();
            foreach (string file in fileNames)
            {
                string baseHash = String.Empty;
                string compHash = String.Empty;
                if (oldHashes != null && oldHashes.ContainsKey(file))
                {
                    baseHash = oldHashes[file];
                }
                if (newHashes.ContainsKey(file))
                {
                    compHash = newHashes[file];
                }
                // A path without a new hash, for example one that could not be hashed, is never
                // listed as changed.
                if (!String.IsNullOrEmpty(compHash) && compHash != baseHash)
                {
                    // Guards against listing the same path twice when fileNames contains
                    // duplicates.
                    if (!res.Contains(file))
                    {
                        res.Add(file);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns true when the time since lastFileChange, truncated to whole units of fileAge's
        /// unit, is at least the configured amount. Example: with a limit of 2 hours, a write 2h59m
        /// ago gives 2 &gt;= 2, which is too old; a write 1h59m ago gives 1, which is not.
        /// </summary>
        private bool isFileTooOld(GenericTime fileAge, DateTime lastFileChange)
        {
            TimeSpan dateDiff = DateTime.Now - lastFileChange;
            bool baseTimeError = false;
            // Minutes are matched through the Unit enum, while the other units are matched through
            // UnitAsString.
            if (fileAge.Unit == MeasurementUnit.minutes)
            {
                if ((int)dateDiff.TotalMinutes >= fileAge.getAsMinutes())
                {
                    baseTimeError = true;
                }
                else
                {
                    baseTimeError = false;
                }
            }
            else if (fileAge.UnitAsString.Equals("hours"))
            {
                if ((int)dateDiff.TotalHours >= fileAge.getAsHours())
                {
                    baseTimeError = true;
                }
                else
                {
                    baseTimeError = false;
                }
            }
            else if (fileAge.UnitAsString.Equals("days"))
            {
                if ((int)dateDiff.TotalDays >= fileAge.getAsDays())
                {
                    baseTimeError = true;
                }
                else
                {
                    baseTimeError = false;
                }
            }
            else if (fileAge.UnitAsString.Equals("months"))
            {
                // Months are counted as whole 30-day blocks. Example: 65 days gives 2, so a
                // 2-month limit is exceeded.
                if (((int)dateDiff.TotalDays / 30) >= fileAge.getAsMonths())
                {
                    baseTimeError = true;
                }
                else
                {
                    baseTimeError = false;
                }
            }
            else
            {
                // Any other unit, such as seconds, never marks a file as too old.
                baseTimeError = false;
            }
            return baseTimeError;
        }

        /// <summary>
        /// Lines-mode check. It reports only matching lines at or after the line count remembered
        /// for each file, so repeated runs focus on newly written lines. Its results go under
        /// fileOverview, logOverview, noFileWithCritFnd and oldFiles.
        /// </summary>
        private Result checkLogfilesWithLinesMode(string[] fileNames, List<string> badKeywords, List<string> posKeywords, GenericTime fileAge, int maxOutputLines, Result result)
        {
            // Reads matches for every file. The later steps rely on FileData.LineNumber for each
            // file's current line count.
            Dictionary<string, FileData> allLines = LogAnalyser.findMatchingLines(fileNames, posKeywords, badKeywords, false, true);
            this.oldMessage.AppendLine("--Found " + allLines.Count + " file(s) with matching keywords!");
            ResultValue logOverview = new ResultValue(ResultState.Info);

            int filesChecked = 0;
            long keywordCnt = 0;

            bool keywordFound = false;

            if (allLines.Count > 0)
            {
                this.oldMessage.AppendLine("");
                this.oldMessage.AppendLine("File Overview");
                this.oldMessage.AppendLine("-----------------------------------");
                int okCnt = 0;
                int badCnt = 0;

                //init lines...
                Dictionary<string, long> fileCountLines = new Dictionary<string, long>();
                List<string> changedFiles = new List<string>(); //files with new lines, empty if file has been rotated
                try
                {
                    // Builds the current counts and lists the files that are new or have grown
                    // compared with compareFileNumbers.
                    fileCountLines = this.getLineNumberInfo(allLines);
                    changedFiles = this.findFilesWithChangedLines(fileCountLines, this.compareFileNumbers); //empty if no files has been rotated
                    if (changedFiles.Count > 0)
                    {
                        // The pair shifts only when some file is new or has grown. Example:
                        // compare {f:100} and current {f:120} give base {f:100} and compare
                        // {f:120}, so lines from 100 onward are reported. If the next run still
                        // sees 120, nothing shifts and lines from 100 onward are reported again.
                        this.baseFileNumbers = this.compareFileNumbers; //set base file numbers...
                        this.compareFileNumbers = fileCountLines; //...and set the new values
                    }
                }
                catch (Exception e)
                {
                    // A failure here is logged only, and the pair then keeps its loaded values.
                    log4.Debug("UltimateLog Sensor, init creating hashes failed!!", e);
                }

                // initresultvalues
                List<ResultValue> resultValues = new List<ResultValue>();
                int succCnt = 0;

                foreach (KeyValuePair<string, FileData> file in allLines)
                {
                    // -1 means no history for this file, so every matching line qualifies.
                    long lastKnownLineNumber = -1;

                    // init fileresult
                    bool fileFnd = false;
                    ResultValue fileVal = new ResultValue(ResultState.Info);

                    // using this not to match old keywords, i.e. find all keywords if a new file has been found
                    if (!this.baseFileNumbers.ContainsKey(file.Key))
                    {
                        // A first-seen file is remembered with its current count, but
                        // lastKnownLineNumber stays -1, so all of its matches are reported on this
                        // call.
                        this.baseFileNumbers.Add(file.Key, file.Value.LineNumber);
                    }
                    else
                    {
                        lastKnownLineNumber = this.baseFileNumbers[file.Key];
                        if (lastKnownLineNumber > file.Value.LineNumber)
                        {
                            // The file now has fewer lines than remembered, as after a rotation or
                            // truncation. Resetting to 0 reports every match. Example: base 500
                            // with a 40-line file gives 0.
                            lastKnownLineNumber = 0;
                        }
                    }

                    try
                    {
                        // Counts the matches at or after the remembered line. Errors are
                        // swallowed, so a failure just leaves the file out of filesCnt and
                        // linesCnt.
                        long keywordsInFile = this.getKeywordLineCount(file.Value.Lines, lastKnownLineNumber);
                        if (keywordsInFile > 0)
                        {
                            filesChecked++;
                        }
                        keywordCnt = keywordCnt + keywordsInFile;
                    }
                    catch (Exception) { }

                    // The window of at most maxOutputLines is taken first and then filtered by
                    // lastKnownLineNumber, so new matches older than the window are not shown.
                    LineResult lines = this.getRelevantLine(file.Value.Lines, maxOutputLines);
                    foreach (LineInfo lineInfo in lines.relevantLines)
                    {
                        // The boundary is inclusive: with a remembered count of 100, a match at
                        // LineNumber 100 is reported.
                        if (lastKnownLineNumber == -1 || lineInfo.LineNumber >= lastKnownLineNumber)
                        {
                            ResultValue filteredLine = null;
                            if (lineInfo.IsPositive)
                            {
                                filteredLine = new ResultValue(ResultState.Ok);
                                okCnt++;
                                // The continue also skips setting fileFnd. A file whose qualifying
                                // lines are all beyond the cap is therefore omitted from
                                // resultValues.
                                if (okCnt > 15)
                                {
                                    continue;
                                }
                                this.oldMessage.AppendLine("--OK: " + file.Key + " has positive keywords");

                            }
                            else
                            {
                                filteredLine = new ResultValue(ResultState.Error);
                                // Negative lines fail the result before the cap is applied, so
                                // even unlisted bad lines count.
                                result.State = ResultState.Error;
                                badCnt++;
                                if (badCnt > 15)
                                {
                                    continue;
                                }
                                this.oldMessage.AppendLine("--ERROR: " + file.Key + " has bad keywords");
                            }
                            string value = lineInfo.Line;
                            if (value.Length > 200) { value = value.Substring(0, 200); }
                            this.oldMessage.AppendLine("------Line (" + lineInfo.LineNumber + "): " + value);
                            this.oldMessage.AppendLine();
                            filteredLine.addValue("line", value);
                            filteredLine.addValue("lnNmbr", lineInfo.LineNumber);
                            fileVal.addValue("lines", filteredLine);
                            keywordFound = true;
                            fileFnd = true;
                        }
                    }
                    if (fileFnd)
                    {
                        // badCnt accumulates across files. After the first bad line in this call,
                        // no later file counts as a success, which makes the overview Error.
                        if (badCnt == 0)
                        {
                            succCnt++;
                        }
                        // posCnt and negCnt come from getRelevantLine and count every match in the
                        // file, not only the lines reported after filtering.
                        fileVal.addValue("posCnt", lines.posLines);
                        fileVal.addValue("negCnt", lines.negLines);
                        fileVal.addValue("file", file.Key);
                        resultValues.Add(fileVal);
                    }
                }
                if (resultValues.Count > 0)
                {
                    ResultValue fileOVVal = null; ;
                    if (succCnt != resultValues.Count)
                    {
                        result.State = ResultState.Error;
                        fileOVVal = new ResultValue(ResultState.Error);
                    }
                    else
                    {
                        fileOVVal = new ResultValue(ResultState.Ok);
                    }
                    fileOVVal.addValue("succCnt", succCnt);
                    resultValues.ForEach(delegate (ResultValue item)
                    {
                        fileOVVal.addValue("items", item);
                    });
                    result.addValue("fileOverview", fileOVVal);

                }

                // logOverview is added only when allLines had entries.
                logOverview.addValue("filesCnt", filesChecked);
                logOverview.addValue("linesCnt", keywordCnt);
                result.addValue("logOverview", logOverview);
            }

            // This also applies when files had matches but every line fell before
            // lastKnownLineNumber or past the caps. It is OK unless only positive keywords are
            // configured.
            if (!keywordFound)
            {
                //keine positiven Keywords angegeben
                if (posKeywords.Count == 0 || (posKeywords.Count > 0 && badKeywords.Count > 0))
                {
                    result.addValue("noFileWithCritFnd", new ResultValue(ResultState.Ok));
                    this.oldMessage.AppendLine("--OK: No file(s) found with the given criteria!");
                }
                else
                {
                    result.State = ResultState.Error;
                    result.addValue("noFileWithCritFnd", new ResultValue(ResultState.Error));
                    this.oldMessage.AppendLine("--ERROR: No file(s) found with the given criteria!");
                }
            }

            GenericTime defaultFileAge = new GenericTime(0, MeasurementUnit.days);
            // Same age check as whole-file mode: the first 15 too-old files are listed, and any
            // too-old file fails the result.
            if (fileAge != defaultFileAge)
            {
                int badCnt = 0;
                StringBuilder oldFiles = new StringBuilder();
                foreach (string file in fileNames)
                {
                    DateTime changeTime = File.GetLastWriteTime(file);
                    if (this.isFileTooOld(fileAge, changeTime))
                    {
                        badCnt++;
                        if (badCnt <= 15)
                        {
                            ResultValue oldFile = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                            oldFile.addValue("ageState", ResultState.Error);
                            oldFiles.AppendLine("--ERROR: Last write time of " + file + "is " + changeTime.ToString());
                            oldFile.addValue("lastWriteTime", changeTime.ToString());
                            oldFile.addValue("file", file);
                            result.addValue("oldFiles", oldFile);
                        }
                    }
                }
                if (oldFiles.ToString() != String.Empty)
                {
                    this.oldMessage.AppendLine();
                    this.oldMessage.AppendLine("Old Files Overview");
                    this.oldMessage.AppendLine("------------------------------------------");
                    this.oldMessage.AppendLine(oldFiles.ToString());
                }
            }

            try
            {
                if (this.db != null)
                {
                    // Saves the possibly shifted line-count pair for the next run. Failures are
                    // only logged.
                    var bfn = JsonConvert.SerializeObject(this.baseFileNumbers);
                    this.db.saveInDB("basefileWithLineCount", bfn);
                    bfn = JsonConvert.SerializeObject(this.compareFileNumbers);
                    this.db.saveInDB("compfileWithLineCount", bfn);
                }
            }
            catch (Exception e)
            {
                log4.Debug("UltimateLog Sensor, creating hashes failed!!", e);
            }
            return result;
        }

        /// <summary>
        /// Important method: Detects if a change of the logfile happened. Log rotation, new file,...
        /// Returns empty list if logfile has been rotated. Return list with changed files if everything is fine
        /// </summary>
        /// <param name="currentFiles"></param>
        /// <param name="oldFiles"></param>
        private List<string> findFilesWithChangedLines(Dictionary<string, long> currentFiles, Dictionary<string, long> oldFiles)
        {
            // A path is listed when oldFiles has no entry for it or when its current count exceeds
            // the stored one; equal or smaller counts are not listed. Example: current {a:10, b:5}
            // against old {a:10} gives [b]. Any exception, including a null oldFiles, ends the
            // scan and returns what was collected so far.
            List<string> res = new List<string>();
            try
            {
                foreach (KeyValuePair<string, long> entry in currentFiles)
                {
                    //check if ther exist a file entry, otherwise every keyword is new
                    if (!oldFiles.ContainsKey(entry.Key))
                    {
                        if (!res.Contains(entry.Key))
                        {
                            res.Add(entry.Key);
                        }
                    }
                    else
                    {
                        long oldLine = oldFiles[entry.Key];
                        //check if the file has changed...
                        if (entry.Value > oldLine)
                        {
                            if (!res.Contains(entry.Key))
                            {
                                //...save it
                                res.Add(entry.Key);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return res;
        }

        /// <summary>
        /// Get the list with the newest line entry. Is used to compare comparelines vs cached file on next check
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        private Dictionary<string, long> getLineNumberInfo(Dictionary<string, FileData> files)
        {
            // Copies each FileData.LineNumber into a map keyed by path. The input is a dictionary,
            // so keys are unique and the overwrite branch only acts as a guard.
            Dictionary<string, long> res = new Dictionary<string, long>();
            try
            {
                foreach (var entry in files)
                {
                    if (!res.ContainsKey(entry.Key))
                    {
                        res.Add(entry.Key, entry.Value.LineNumber);
                    }
                    else
                    {
                        res[entry.Key] = entry.Value.LineNumber;
                    }
                }
            }
            catch (Exception) { }
            return res;
        }

        private long getKeywordLineCount(List<LineInfo> lines, long lastKnownLineNumber)
        {
            long lineCnt = 0;
            try
            {
                foreach (LineInfo line in lines)
                {
                    if (line.LineNumber >= lastKnownLineNumber)
                    {
                        lineCnt++;
                    }
                }
            }
            catch (Exception) { }
            return lineCnt;
        }

        /// <summary>
        /// Gets the last X lines of a list an sets them into the return value. Is used to return the last keyword lines based on maxOutputLines
        /// </summary>
        /// <param name="lines"></param>
        /// <param name="maxOutputLines"></param>
        /// <returns></returns>
        private LineResult getRelevantLine(List<LineInfo> lines, int maxOutputLines)
        {
            LinkedList<LineInfo> endRes = new LinkedList<LineInfo>();
            LineResult res = new LineResult();
            try
            {
                foreach (LineInfo line in lines)
                {
                    if (endRes.Count < maxOutputLines)
                    {
                        endRes.AddLast(line);
                    }
                    else
                    {
                        // A line not numbered above the current last entry is skipped once the
                        // window is full.
                        if (line.LineNumber > endRes.Last.Value.LineNumber)
                        {
                            endRes.RemoveFirst();
                            endRes.AddLast(line);
                        }
                    }
                    // Every input line is counted, whether or not it ends up in the window.
                    if (line.IsPositive)
                    {
                        res.posLines++;
                    }
                    else
                    {
                        res.negLines++;
                    }
                }
                res.relevantLines = endRes;
            }
            catch (Exception) { }
            return res;
        }

        private LineResult getAllLines(List<LineInfo> lines)
        {
            // Keeps the first line and then every line numbered above the last kept one, giving an
            // ascending run. Example: 3, 7, 5, 9 keep 3, 7, 9. The positive and negative tallies
            // skip the first line.
            LinkedList<LineInfo> endRes = new LinkedList<LineInfo>();
            LineResult res = new LineResult();
            try
            {
                foreach (LineInfo line in lines)
                {
                    if (endRes.Count == 0)
                    {
                        endRes.AddLast(line);
                    }
                    else
                    {
                        if (line.LineNumber > endRes.Last.Value.LineNumber)
                        {
                            endRes.AddLast(line);
                        }
                        if (line.IsPositive)
                        {
                            res.posLines++;
                        }
                        else
                        {
                            res.negLines++;
                        }
                    }
                }
                res.relevantLines = endRes;
            }
            catch (Exception) { }
            return res;
        }

        private string getFilteredFileName(string filePath, string[] fileNames, string fileAgeClass, string option)
        {
            // Picks the newest or oldest path by creation ("create"), write ("change") or access
            // ("access") time. An empty fileNames gives an empty string.
            string filteredFileName = string.Empty;
            DateTime tempFileAge = DateTime.MinValue;

            foreach (string fl in fileNames)
            {
                // apply the filename to the base path
                string flPath = Path.Combine(Path.GetDirectoryName(filePath), fl);
                // For an unknown fileAgeClass the time stays MinValue, and each file then takes
                // the first-file branch, so the last path wins.
                DateTime fileChange = DateTime.MinValue;
                if (fileAgeClass.Equals("create"))
                {
                    fileChange = File.GetCreationTime(flPath);
                }
                else if (fileAgeClass.Equals("change"))
                {
                    fileChange = File.GetLastWriteTime(flPath);
                }
                else if (fileAgeClass.Equals("access"))
                {
                    fileChange = File.GetLastAccessTime(flPath);
                }
                // MinValue marks that nothing has been chosen yet. The first file is taken
                // unconditionally.
                if (tempFileAge == DateTime.MinValue)
                {
                    tempFileAge = fileChange;
                    filteredFileName = flPath;
                }
                else
                {
                    // Strict comparisons mean that on equal times the earlier file in the list is
                    // kept.
                    if (option == "newest" && tempFileAge < fileChange)
                    {
                        tempFileAge = fileChange;
                        filteredFileName = flPath;
                    }
                    if (option == "oldest" && tempFileAge > fileChange)
                    {
                        tempFileAge = fileChange;
                        filteredFileName = flPath;
                    }
                }
            }
            return filteredFileName;
        }
    }
}
