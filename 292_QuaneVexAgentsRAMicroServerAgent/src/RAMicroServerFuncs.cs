/*
 * Runs one health check of a RA Micro server installation from its data directory and reports it
 * as a Result with a readable multi-line message, keyed result values and two user-count
 * measurements. getRAMicroServerInfo drives the sections in a fixed order: an optional SQL
 * connection test using the server read from BENUTZER\sql.ini, outdated clients found in today's
 * rmx.start.log entries, active program and Word users counted from files in the data directory,
 * and a set of optional file and folder checks. Outdated-client detection keeps per-system state
 * across runs in the SensorDB as a date and a day counter, so a client is reported once that
 * counter, advanced on consecutive days, reaches the configured minimum. Each failing section sets
 * the result state to Error; nothing here sets it back to OK.
 */
using log4net;
using QuaneVex.Agent.Common.Database;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.HDD;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.RAMicroServerAgent
{
    /// <summary>
    /// Holds no instance state; each call works only on its arguments, the file system and the
    /// SensorDB passed in.
    /// </summary>
    public class RAMicroServerFuncs
    {
        /// <summary>
        /// Logs under the agent class's logger name rather than this class's name, so these
        /// messages appear with the agent's own.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(RAMicroServerAgent));

        /// <summary>
        /// DO the actual check
        /// </summary>
        /// <param name="dataPath">RA Micro Data Path</param>
        /// <param name="result">Return result object</param>
        public Result getRAMicroServerInfo(string dataPath, int maxLicUsage, bool ignoreSQL, int minDaysOutdatedClients, string dataPathAR, int maxFilesFullTextQuery, int maxFilesPDFConvert, bool checkEFile, string checkELOInterface, bool checkForClosure, string rawMaxArchiveSize, string archivePath, SensorDB db, Result result)
        {
            // The message is built in a StringBuilder and written to result.Message only at the
            // end, so an exception caught by the outer handler still keeps every section written
            // before it. result.State is only ever set to Error here; if no check fails it keeps
            // whatever state the caller gave it.
            var resultMessage = new StringBuilder();

            resultMessage.AppendLine("RA Micro Server Overview");
            resultMessage.AppendLine("--------------------------------------------");

            // The measurement set is created from maxLicUsage before any check runs, and the two
            // user counts are stored into it in the user section.
            result.MeasurementValues = new MeasurementValues(maxLicUsage, MeasurementUnit.Count);

            try
            {
                // For dataPath D:\RA this gives D:\RA\BENUTZER\sql.ini. The path is built even
                // when ignoreSQL skips the SQL section.
                var sqlIniFile = Path.Combine(dataPath, "BENUTZER\\sql.ini");
                log4.Debug($"Generated path: {sqlIniFile}");
                // With ignoreSQL set, no SQL-related values are added to the result at all.
                if (ignoreSQL == false)
                {
                    // A missing sql.ini is taken to mean the data path is wrong and is reported as
                    // dataPathErr.
                    if (!File.Exists(sqlIniFile))
                    {
                        log4.Debug($"Not found: {sqlIniFile}");
                        result.State = ResultState.Error;
                        result.addValue("dataPathErr", new ResultValue(ResultState.Error));
                        resultMessage.AppendLine("--ERROR: The given data path is not valid! Please make sure you enter the full Data Path (local)!");
                        resultMessage.AppendLine("---------For example if the sql.ini file lies here, 'D:\\RA\\BENUTZER\\sql.ini' the Data path is 'D:\\RA'! ");
                    }
                    else
                    {
                        log4.Debug($"Found: {sqlIniFile}");
                        var sqlConfig = getSQLConfig(sqlIniFile);
                        // An empty server value produces the noSQLInfo error and skips the
                        // connection attempt.
                        if (string.IsNullOrEmpty(sqlConfig.Server))
                        {
                            result.State = ResultState.Error;
                            result.addValue("noSQLInfo", new ResultValue(ResultState.Error));
                            resultMessage.AppendLine("--ERROR: No sql configuration info found!");
                        }
                        else
                        {
                            try
                            {
                                sqlConfig.Server = checkIPAddressAndResolveHostName(sqlConfig.Server);
                            }
                            catch (Exception ex)
                            {
                                log4.Debug($"Something happend checking sqlConfig.Server: {sqlConfig.Server}", ex);
                            }
                            // Connects with empty user and password strings; the port comes from
                            // sql.ini or falls back to 1433.
                            DatabaseManager databaseManager = new DatabaseManager(new MsSql(sqlConfig.DbName, sqlConfig.Server, sqlConfig.Port, string.Empty, string.Empty, true));
                            ResultValue sqlVal = null;

                            try
                            {
                                if (databaseManager.dbConnect())
                                {
                                    sqlVal = new ResultValue(ResultState.OK);
                                    sqlVal.addValue("isConSuc", 1);
                                    resultMessage.AppendLine("--OK: Connection to the SQL database successful");
                                }
                                else
                                {
                                    // A false return from dbConnect and an exception are reported
                                    // the same way; only the exception is logged.
                                    result.State = ResultState.Error;
                                    sqlVal = new ResultValue(ResultState.Error);
                                    resultMessage.AppendLine("--Error: Connection to the SQL database failed");
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("RA Micro server, sql conn", ex);
                                result.State = ResultState.Error;
                                sqlVal = new ResultValue(ResultState.Error);
                                resultMessage.AppendLine("--Error: Connection to the SQL database failed");
                            }
                            finally
                            {
                                // Disconnects only when the connection is open; any error while
                                // disconnecting is ignored so it cannot replace the connection
                                // result already recorded.
                                try
                                {
                                    if (databaseManager.IsConnected)
                                    {
                                        databaseManager.dbDisconnect();
                                        databaseManager = null;
                                    }
                                }
                                catch (Exception) { }
                            }
                            // sqlVal has been set by one of the three branches above before it is
                            // added.
                            result.addValue("sqlInf", sqlVal);
                        }
                    }
                }
                resultMessage.AppendLine();
                resultMessage.AppendLine("Outdated clients");
                resultMessage.AppendLine("---------------------------------");
                // A missing start log is treated as no outdated clients and reported OK.
                var startFileArchiv = Path.Combine(dataPath, "BENUTZER\\LOGFILES\\rmx.start.log");
                if (File.Exists(startFileArchiv))
                {
                    // This call also updates the per-system counters in db for each of today's log
                    // entries, so it writes to db even when it returns an empty list.
                    var outdatedClients = getOutdatedClients(startFileArchiv, minDaysOutdatedClients, db);
                    if (outdatedClients.Count == 0)
                    {
                        resultMessage.AppendLine("--OK: No outdated clients found!");
                        result.addValue("noOutClFnd", new ResultValue(ResultState.OK));
                    }
                    else
                    {
                        result.State = ResultState.Error;
                        // Each outdated client is added under the same outCls key with its name,
                        // user and both version strings.
                        foreach (var client in outdatedClients)
                        {
                            resultMessage.AppendLine("--Client " + client.SystemName + " with user " + client.Username);
                            resultMessage.AppendLine("------Local version: " + client.LocalVersion);
                            resultMessage.AppendLine("------DAT version: " + client.CurrentVersion);
                            ResultValue clientVal = new ResultValue(ResultState.Error);
                            clientVal.addValue("name", client.SystemName);
                            clientVal.addValue("user", client.Username);
                            clientVal.addValue("localVers", client.LocalVersion);
                            clientVal.addValue("datVers", client.CurrentVersion);
                            result.addValue("outCls", clientVal);
                        }
                    }
                }
                else
                {
                    result.addValue("noOutClFnd", new ResultValue(ResultState.OK));
                    resultMessage.AppendLine("--OK: No outdated clients found!");
                }

                resultMessage.AppendLine("");
                resultMessage.AppendLine("Active Users");
                resultMessage.AppendLine("-------------------------------");

                // Throws if dataPath does not exist; the outer handler then reports unknownErr and
                // the remaining sections are skipped.
                var userInfo = getActiveUserCnt(dataPath);
                var userVal = new ResultValue(ResultState.Info);

                bool isUserWarning = false;

                // The program user count and the Word user count are both compared with the same
                // maxLicUsage limit, and a count equal to the limit is still OK. Example:
                // maxLicUsage 10 with 11 program users and 4 Word users gives progState Error,
                // wordState OK and summaryState Error.
                if (userInfo.ActiveUsers > maxLicUsage)
                {
                    isUserWarning = true;
                    result.State = ResultState.Error;
                    resultMessage.AppendLine("--ERROR: Active user count is " + userInfo.ActiveUsers);
                    userVal.addValue("progState", ResultState.Error);
                }
                else
                {
                    resultMessage.AppendLine("--OK: Active user count is " + userInfo.ActiveUsers);
                    userVal.addValue("progState", ResultState.OK);
                }
                userVal.addValue("progCnt", userInfo.ActiveUsers);

                if (userInfo.ActiveWORD > maxLicUsage)
                {
                    isUserWarning = true;
                    result.State = ResultState.Error;
                    resultMessage.AppendLine("--ERROR: Active WORD usage is " + userInfo.ActiveWORD);
                    userVal.addValue("wordState", ResultState.Error);
                }
                else
                {
                    resultMessage.AppendLine("--OK: Active WORD usage is " + userInfo.ActiveWORD);
                    userVal.addValue("wordState", ResultState.OK);
                }
                userVal.addValue("wordCnt", userInfo.ActiveWORD);

                result.MeasurementValues.setValue("RA Micro User", userInfo.ActiveUsers);
                result.MeasurementValues.setValue("WORD User", userInfo.ActiveWORD);

                if (isUserWarning)
                {
                    userVal.addValue("summaryState", ResultState.Error);
                }
                else
                {
                    userVal.addValue("summaryState", ResultState.OK);
                }
                result.addValue("userInfo", userVal);

                resultMessage.AppendLine("");
                resultMessage.AppendLine("Extended File Checks");
                resultMessage.AppendLine("-------------------------------");
                // Read here but only used by the archive size check, where it supplies the archive
                // folder when no archivePath is given.
                var globalIniPaths = getGlobalPaths(dataPath);

                // Collects the optional checks; iTotalChecks counts those that ran and iSuccChecks
                // those that passed, and their difference decides the summary.
                ResultValue extChecks = new ResultValue();
                int iTotalChecks = 0;
                int iSuccChecks = 0;

                // -1 disables this check. Otherwise a file count strictly above the limit,
                // searched through all subfolders, fails it, and a missing folder fails it as N/A.
                if (maxFilesFullTextQuery != -1)
                {
                    iTotalChecks++;
                    string fulltextPath = dataPath;
                    // The separate AR data path replaces dataPath only when it is set and differs
                    // from it; the E-File check uses the same rule.
                    if (!string.IsNullOrEmpty(dataPathAR) && dataPath != dataPathAR)
                    {
                        fulltextPath = dataPathAR;
                    }
                    string fullTextQueryPath = Path.Combine(fulltextPath, "AR\\fulltextQ");
                    if (Directory.Exists(fullTextQueryPath))
                    {
                        var files = Directory.GetFiles(fullTextQueryPath, "*", SearchOption.AllDirectories);
                        log4.Debug($"maxFilesFullTextQuery: {maxFilesFullTextQuery.ToString()}");
                        if (files.Length > maxFilesFullTextQuery)
                        {
                            result.State = ResultState.Error;
                            extChecks.addValue("fullTextState", ResultState.Error);
                            resultMessage.AppendLine("---ERROR: Full text file count : " + files.Length);
                        }
                        else
                        {
                            iSuccChecks++;
                            extChecks.addValue("fullTextState", ResultState.OK);
                            resultMessage.AppendLine("---OK: Full text file count : " + files.Length);
                        }
                        extChecks.addValue("fullTextCnt", files.Length);
                    }
                    else
                    {
                        extChecks.addValue("fullTextState", ResultState.Error);
                        result.State = ResultState.Error;
                        extChecks.addValue("fullTextNA", ResultState.Error);
                        resultMessage.AppendLine("---ERROR: Full text file count : N/A");
                    }
                }

                // -1 disables this check. Each direct subfolder of the conversion folder is
                // checked on its own, counting only its top-level files, so files lying directly
                // in the conversion folder are not counted.
                if (maxFilesPDFConvert != -1)
                {
                    iTotalChecks++;
                    string pdfConvertPath = Path.Combine(dataPath, "AR\\Auftrag_PDF-Konvertierung");
                    if (Directory.Exists(pdfConvertPath))
                    {
                        List<string> itemsOverLimit = new List<string>();
                        foreach (var one in Directory.GetDirectories(pdfConvertPath))
                        {
                            var tFiles = Directory.GetFiles(one, "*", SearchOption.TopDirectoryOnly);
                            if (tFiles.Length > maxFilesPDFConvert)
                            {
                                // Example: limit 10 and a subfolder holding 12 files adds the
                                // folder path followed by (12); all such entries are joined with
                                // commas into pdfDirs.
                                itemsOverLimit.Add(one + "(" + tFiles.Length + ")");
                            }
                        }
                        if (itemsOverLimit.Count > 0)
                        {
                            var strFolders = string.Join(",", itemsOverLimit);
                            result.State = ResultState.Error;
                            resultMessage.AppendLine("---ERROR: PDF conversion count : " + strFolders);
                            extChecks.addValue("pdfState", ResultState.Error);
                            extChecks.addValue("pdfDirs", strFolders);
                        }
                        else
                        {
                            iSuccChecks++;
                            extChecks.addValue("pdfAllOK", ResultState.OK);
                            extChecks.addValue("pdfState", ResultState.OK);
                            resultMessage.AppendLine("---OK: PDF conversion count : OK");
                        }
                    }
                    else
                    {
                        result.State = ResultState.Error;
                        extChecks.addValue("pdfState", ResultState.Error);
                        extChecks.addValue("pdfCheckNA", ResultState.Error);
                        resultMessage.AppendLine("---ERROR: PDF conversion count : N/A");
                    }
                }

                if (checkEFile)
                {
                    iTotalChecks++;
                    var efilePath = dataPath;
                    if (!string.IsNullOrEmpty(dataPathAR) && dataPath != dataPathAR)
                    {
                        efilePath = dataPathAR;
                    }
                    // A missing aarchiv.mdb counts as a passed check.
                    var filename = Path.Combine(efilePath, "AR\\aarchiv.mdb");
                    if (!File.Exists(filename))
                    {
                        iSuccChecks++;
                        extChecks.addValue("eFileState", ResultState.OK);
                        resultMessage.AppendLine("---OK: E-File check : Not found");
                        extChecks.addValue("eFileNotFnd", ResultState.OK);
                    }
                    else
                    {
                        FileInfo fi = new FileInfo(filename);
                        // Size in megabytes and age since the last write in days, each rounded to
                        // one decimal.
                        var fileSizeMB = Math.Round((double)fi.Length / 1024 / 1024, 1);
                        var changedDaysAgo = Math.Round((DateTime.Now - fi.LastWriteTime).TotalDays,1);
                        // Conversion is recommended only for a file that is both larger than 100
                        // MB and written within the last 30 days. Example: 150 MB changed 5 days
                        // ago fails; 150 MB changed 40 days ago or 80 MB changed today passes. The
                        // failing branch leaves result.State alone; the summary step below sets
                        // it, because iSuccChecks then falls short.
                        if (fileSizeMB > 100 && changedDaysAgo < 30)
                        { 
                            resultMessage.AppendLine("---ERROR: E-File : Conversion to sql recommended");
                            extChecks.addValue("eFileState", ResultState.Error);
                            extChecks.addValue("eFileConvReq", 1);
                        }
                        else
                        {
                            resultMessage.AppendLine("---OK: E-File : Conversion not required");
                            extChecks.addValue("eFileState", ResultState.OK);
                            extChecks.addValue("eFileConvReq", 0);
                            iSuccChecks++;
                        }
                    }
                }

                // noCheck disables this check. Any other value runs it, and only notActive treats
                // leftover items as an error; other values report them as Info and count the check
                // as passed.
                if (checkELOInterface != "noCheck")
                {
                    iTotalChecks++;
                    string elofilesPath = Path.Combine(dataPath, "ELO_UEBERGABE");
                    if (Directory.Exists(elofilesPath))
                    {
                        // The count is every file in the whole tree plus the number of direct
                        // subfolders. Example: one subfolder holding three files gives 4, and a
                        // single empty subfolder gives 1.
                        int fileCount = Directory.GetFiles(elofilesPath, "*", SearchOption.AllDirectories).Length;
                        fileCount += Directory.GetDirectories(elofilesPath, "*").Length;
                        if (fileCount > 0)
                        {
                            if (checkELOInterface == "notActive")
                            {
                                result.State = ResultState.Error;
                                extChecks.addValue("eloCheckState", ResultState.Error);
                                resultMessage.AppendLine("---ERROR: ELO file count " + fileCount);
                            }
                            else
                            {
                                iSuccChecks++;
                                extChecks.addValue("eloCheckState", ResultState.Info);
                                resultMessage.AppendLine("---INFO: ELO file count " + fileCount);
                            }
                        }
                        else
                        {
                            iSuccChecks++;
                            if (checkELOInterface == "notActive")
                            {
                                extChecks.addValue("eloCheckState", ResultState.OK);
                                resultMessage.AppendLine("---OK: ELO file count " + fileCount);
                            }
                            else
                            {
                                extChecks.addValue("eloCheckState", ResultState.Info);
                                resultMessage.AppendLine("---INFO: ELO file count " + fileCount);
                            }
                        }
                        extChecks.addValue("eloFileCnt", fileCount);
                    }
                    else
                    {
                        result.State = ResultState.Error;
                        extChecks.addValue("eloCheckState", ResultState.Error);
                        extChecks.addValue("eloCheckNA", ResultState.Error);
                        resultMessage.AppendLine("---ERROR: ELO file count : N/A");
                    }
                }

                // Passes only when ZVTNEU exists and holds at least one top-level file; files in
                // its subfolders are not counted.
                if (checkForClosure)
                {
                    iTotalChecks++;
                    string zvtnFilesPath = Path.Combine(dataPath, "ZVTNEU");
                    if (Directory.Exists(zvtnFilesPath))
                    {
                        var files = Directory.GetFiles(zvtnFilesPath, "*", SearchOption.TopDirectoryOnly);
                        if (files.Length == 0)
                        {
                            result.State = ResultState.Error;
                            extChecks.addValue("forClosState", ResultState.Error);
                            resultMessage.AppendLine("---Error: For closure file count: " + files.Length);
                        }
                        else
                        {
                            iSuccChecks++;
                            extChecks.addValue("forClosState", ResultState.OK);
                            resultMessage.AppendLine("---OK: For closure file count: " + files.Length);
                        }
                        extChecks.addValue("forClosCnt", files.Length);
                    }
                    else
                    {
                        result.State = ResultState.Error;
                        extChecks.addValue("forClosState", ResultState.Error);
                        extChecks.addValue("forClosNA", ResultState.Error);
                        resultMessage.AppendLine("---ERROR: For closure: N/A");
                    }
                }

                // The exact string -1|B disables this check; any other value is parsed by
                // GenericUnit as the size limit.
                if (rawMaxArchiveSize != "-1|B")
                {
                    iTotalChecks++;
                    GenericUnit maxArchiveSize = new GenericUnit(rawMaxArchiveSize);
                    // Folder precedence: an explicit archivePath, else the E-Akte path from
                    // Global.ini when it was found and exists, else the Archiv folder under
                    // dataPath.
                    string archive = Path.Combine(dataPath, "Archiv");
                    if (string.IsNullOrEmpty(archivePath))
                    {
                        if (globalIniPaths.ContainsKey("EArchive"))
                        {
                            archive = globalIniPaths["EArchive"];
                        }
                    }
                    else
                    {
                        archive = archivePath;
                    }
                    log4.Debug($"used Archive path : {archive}");
                    if (Directory.Exists(archive))
                    {
                        var dir = new System.IO.DirectoryInfo(archive);
                        // Sums the byte length of every file in the archive tree; this byte total
                        // is compared with the limit converted to bytes, and a total equal to the
                        // limit passes.
                        long size = dir.EnumerateFiles("*", System.IO.SearchOption.AllDirectories).Sum(file => file.Length);
                        GenericUnit archiveSize = new GenericUnit(size, MeasurementUnit.Byte);


                        if (size > maxArchiveSize.getAsByte())
                        {
                            result.State = ResultState.Error;
                            extChecks.addValue("archCheckState", ResultState.Error);
                            resultMessage.AppendLine("---ERROR: Archive size" + archiveSize.getAsMByte() + "MB");
                        }
                        else
                        {
                            iSuccChecks++;
                            extChecks.addValue("archCheckState", ResultState.OK);
                            resultMessage.AppendLine("---OK: Archive size" + archiveSize.getAsMByte() + "MB");
                        }
                        extChecks.addValue("archCheckSizeMB", archiveSize.getAsMByte());
                    }
                    else
                    {
                        extChecks.addValue("archCheckState", ResultState.Error);
                        result.State = ResultState.Error;
                        extChecks.addValue("archCheckNA", ResultState.Error);
                        resultMessage.AppendLine("---ERROR: Archive size: N/A");
                    }
                }

                // Nothing is added under extChecks when every optional check is disabled. Any
                // check that ran but did not pass makes the overall state Error here, even when
                // its own branch did not set it.
                if (iTotalChecks > 0)
                {
                    if (iTotalChecks != iSuccChecks)
                    {
                        result.State = ResultState.Error;
                        extChecks.addValue("summaryState", ResultState.Error);
                    }
                    else
                    {
                        extChecks.addValue("summaryState", ResultState.OK);
                    }
                    extChecks.addValue("total", iTotalChecks);
                    extChecks.addValue("succCnt", iSuccChecks);
                    result.addValue("extChecks", extChecks);
                }
            }
            catch (Exception ex)
            {
                // Reached by anything not handled inside a section, such as I/O errors from the
                // directory scans or a malformed log line; the remaining sections are not run.
                log4.Error("RA Micro server error", ex);
                resultMessage.AppendLine("--ERROR: An unknown error occured during the execution of our RA Micro server check!");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            result.Message = resultMessage.ToString();
            return result;
        }

        /// <summary>
        /// Reads the E-Akte AuslagerungsPfad entry from Benutzer\Global.ini and returns it under
        /// the EArchive key only when that directory exists. A missing file, a missing entry or any
        /// exception yields an empty dictionary, so callers must check ContainsKey.
        /// </summary>
        private Dictionary<string, string> getGlobalPaths(string datPath)
        {
            var returnedValue = new Dictionary<string, string>();
            try
            {
                var filename = Path.Combine(datPath, "Benutzer\\Global.ini");
                if (File.Exists(filename))
                {
                    var configFile = new IniFile(filename);
                    string archivePath = configFile.read("E-Akte", "AuslagerungsPfad");
                    log4.Debug($"detected path: {archivePath}");
                    if (Directory.Exists(archivePath))
                    {
                        log4.Debug($"Found Archive path , dir exists: {archivePath}");
                        returnedValue.Add("EArchive", archivePath);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("RA Micro path detection", ex);
            }

            return returnedValue;
        }

        /// <summary>
        /// Reads all required settings from sqlini
        /// </summary>
        /// <param name="sqlIniFile">Filepath of sql.ini</param>
        /// <returns>RAMicroSQLConfig</returns>
        private RAMicroSQLConfig getSQLConfig(string sqlIniFile)
        {
            // Scans sql.ini line by line and stops at the first line starting with Servername=.
            // The value is split on commas: the first part is the server, the second the port.
            // Example: Servername=SRV01\RAMICRO,1500 gives server SRV01\RAMICRO and port 1500;
            // with no second part or a non-numeric one the port is 1433.
            var sqlIniContent = FileTools.ReadAllText(sqlIniFile);
            RAMicroSQLConfig sqlConfig = new RAMicroSQLConfig();
            using (StringReader reader = new StringReader(sqlIniContent))
            {
                string line = string.Empty;
                while ((line = reader.ReadLine()) != null)
                {
                    // StartsWith is case-sensitive and needs the key at the very start of the
                    // line, so indented or differently cased keys are not matched.
                    if (line.StartsWith("Servername="))
                    {
                        log4.Debug("Servername found (raw line): " + line);
                        var parts = line.Replace("Servername=", "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        sqlConfig.Server = parts[0].Trim();
                        try
                        {
                            sqlConfig.Port = int.Parse(parts[1].Trim());
                            break;
                        }
                        catch
                        {
                            log4.Debug("No port given, using 1433 instead");
                            sqlConfig.Port = 1433;
                            break;
                        }
                    }
                }
            }
            return sqlConfig;
        }

        /// <summary>
        /// Find outdated clients based on rmx.start.log of BENUTZER\LOGFILES
        /// </summary>
        private List<RAMicroClient> getOutdatedClients(string startFile, int minDays, SensorDB db)
        {
            // Returns clients from today's start-log entries whose counter in db has reached
            // minDays; entries from earlier days are skipped.
            List<RAMicroClient> outdatedFound = new List<RAMicroClient>();
            var startFileContent = FileTools.ReadAllText(startFile);
            using (StringReader reader = new StringReader(startFileContent))
            {
                string line = string.Empty;
                // dateTimeAgo is only written to the debug log below; the day filter compares with
                // today instead.
                DateTime dateTimeAgo = DateTime.Today.AddDays(-minDays);
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("BN=") && line.Contains("Lokal="))
                    {
                        // Expected tab-separated fields: 0 the start timestamp, 2 the user, 3 the
                        // system name, 4 the Lokal= and Dat= versions separated by a space.
                        // DateTime.Parse uses the current culture, and a line that does not parse
                        // or has too few fields throws to the caller.
                        var parts = line.Split(new string[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);
                        DateTime startDate = DateTime.Parse(parts[0]);
                        // Day, month and year are compared separately; together they mean the
                        // entry was logged today.
                        if (startDate.Day == DateTime.Today.Day)
                            if (startDate.Month == DateTime.Today.Month)
                                if (startDate.Year == DateTime.Today.Year)
                                {
                                    RAMicroClient newClient = new RAMicroClient();
                                    newClient.Date = startDate;
                                    newClient.Username = parts[2].Trim();
                                    newClient.SystemName = parts[3].Trim();
                                    // Example: Lokal=1.2 Dat=1.3 gives LocalVersion 1.2 and
                                    // CurrentVersion 1.3.
                                    var parts2 = parts[4].Split(new string[] { " " }, StringSplitOptions.None);
                                    newClient.LocalVersion = parts2[0].Replace("Lokal=", "").Trim();
                                    newClient.CurrentVersion = parts2[1].Replace("Dat=", "").Trim();

                                    log4.Debug("if " + startDate.ToString() + " ist kleiner oder gleich " + dateTimeAgo.ToString());
                                    // Called for every entry from today, so a system with several
                                    // entries today is checked several times; after the first call
                                    // the stored date is today and later calls return false.
                                    if (checkOutdateClient(newClient, minDays, db))
                                    {
                                        outdatedFound.Add(newClient);
                                    }
                                }
                    }
                }
            }
            return outdatedFound;
        }

        /// <summary>
        /// Check if a client is really outdated, we function to get round status over multiple days
        /// </summary>
        private bool checkOutdateClient(RAMicroClient client, int minDays, SensorDB db)
        {
            // Keeps a per-system value in db of the form date|.|count. The count grows by one on a
            // call made the day after the stored date, and the client is reported only on such a
            // call that brings the count to minDays or more. Example with minDays 3: stored
            // yesterday|.|2 becomes today|.|3 and returns true; stored today|.|3 stays and returns
            // false; a date three days back with count 2 is saved as today|.|2 and returns false.
            bool checkResult = false;
            string dateCntValString = string.Empty;
            // A read failure is ignored and treated like a system with no stored value.
            try
            {
                dateCntValString = db.readFromDB(client.SystemName);
            }
            catch (Exception) { }
            // A system with no stored value is saved with today's date and count 1.
            int nCount = 1;
            if (dateCntValString != null && dateCntValString != string.Empty)
            {
                log4.Debug("dateCntValString: " + dateCntValString);
                var parts = dateCntValString.Split(new string[] { "|.|" }, StringSplitOptions.None);
                string oldDate = parts[0];
                nCount = int.Parse(parts[1]);

                // The stored date is written by DateTime.ToString and read by DateTime.Parse under
                // the current culture; both dates are midnight values, so Equals compares whole
                // days.
                DateTime toCompareDate = DateTime.Parse(oldDate);
                DateTime compareWithDate = DateTime.Today.AddDays(-1);
                if (DateTime.Equals(toCompareDate, compareWithDate))
                {
                    nCount = int.Parse(parts[1]);
                    nCount++;
                    if (nCount >= minDays)
                    {
                        checkResult = true;
                    }
                }
                if (DateTime.Equals(toCompareDate, DateTime.Today))
                {
                    nCount = int.Parse(parts[1]);
                }
            }
            // The value is saved on every call, moving the stored date to today whichever branch
            // was taken.
            string newDateCntValString = DateTime.Today.ToString() + "|.|" + nCount.ToString();
            db.saveInDB(client.SystemName, newDateCntValString);
            return checkResult;
        }

        /// <summary>
        /// Takes care of finding active users
        /// </summary>
        /// <param name="datPath">Path to RA Micro installdir</param>
        /// <returns>Number of active users</returns>
        private RAMicroUserInfo getActiveUserCnt(string datPath)
        {
            // Counts distinct users from *.l00 and *.l02 files directly in datPath: names
            // beginning rawm count as program users, names beginning raww as Word users, and other
            // names are ignored. Example: rawmMEIER.l00, rawmMEIER.l02 and rawwMEIER.l00 give one
            // program user and one Word user.
            List<string> activeWordUsers = new List<string>();
            List<string> activeRAUsers = new List<string>();
            RAMicroUserInfo laUserInfo = new RAMicroUserInfo();

            //Check active users
            string fileWildCard = "*.l00";
            string fileWildCard2 = "*.l02";

            var ergebnisDatei00 = Directory.GetFiles(datPath, fileWildCard);
            foreach (string file in ergebnisDatei00)
            {
                var fullname = Path.GetFileNameWithoutExtension(file);
                // Replace removes every occurrence of both markers anywhere in the name, not just
                // the leading one; the stripped name is only used as the key for removing
                // duplicates.
                var usernameOnly = fullname.Replace("raww", "").Replace("rawm", "");
                if (fullname.StartsWith("rawm"))
                {
                    if (!activeRAUsers.Contains(usernameOnly))
                    {
                        activeRAUsers.Add(usernameOnly);
                    }
                }
                else if (fullname.StartsWith("raww"))
                {
                    if (!activeWordUsers.Contains(usernameOnly))
                    {
                        activeWordUsers.Add(usernameOnly);
                    }
                }
            }
            // The second pattern is processed the same way into the same lists, so a user with
            // files of both kinds counts once.
            var ergebnisDatei02 = Directory.GetFiles(datPath, fileWildCard2);
            foreach (string file in ergebnisDatei02)
            {
                var fullname = Path.GetFileNameWithoutExtension(file);
                var usernameOnly = fullname.Replace("raww", "").Replace("rawm", "");
                if (fullname.StartsWith("rawm"))
                {
                    if (!activeRAUsers.Contains(usernameOnly))
                    {
                        activeRAUsers.Add(usernameOnly);
                    }
                }
                else if (fullname.StartsWith("raww"))
                {
                    if (!activeWordUsers.Contains(usernameOnly))
                    {
                        activeWordUsers.Add(usernameOnly);
                    }
                }
            }
            laUserInfo.ActiveUsers = activeRAUsers.Count;
            laUserInfo.ActiveWORD = activeWordUsers.Count;
            return laUserInfo;
        }

        /// <summary>
        /// Splits the server at the first backslash into host and instance. When the host is an IP
        /// address it is replaced by the reverse-resolved host name cut at its first dot, with the
        /// instance appended; a resolved name without dots, or a host that is not an IP address,
        /// leaves the input unchanged. Throws when there is no backslash or the lookup fails.
        /// </summary>
        private string checkIPAddressAndResolveHostName(string givenServerName)
        {
            log4.Debug($"Checking if this is an IP-Address: {givenServerName}");
            IPAddress ret;
            var ipPart = givenServerName.Substring(0, givenServerName.IndexOf('\\'));
            // inst keeps the backslash, so appending it to the host restores the host\instance
            // form.
            var inst = givenServerName.Substring(givenServerName.IndexOf('\\'));
            log4.Debug($"{ipPart}><{inst}");

            if (IPAddress.TryParse(ipPart, out ret))
            {
                log4.Debug($"Looks like an IP Address for me: {ipPart}");
                string hstnm = System.Net.Dns.GetHostEntry(ret.ToString()).HostName;
                log4.Debug($"Resolved to HostName: {hstnm}");
                if (hstnm.Contains('.'))
                {
                    log4.Debug("There are some dots inside... Cleanup...");
                    string myServerName = hstnm.Substring(0, hstnm.IndexOf('.'));
                    log4.Debug($"Clean host name: {myServerName}");
                    StringBuilder mySb = new StringBuilder(myServerName);
                    mySb.Append(inst);
                    log4.Debug($"Using as Servername: {mySb.ToString()}");
                    givenServerName = mySb.ToString();
                }
            }
            else
            {
                log4.Debug($"Not an IP Address, everything is fine: {givenServerName}");
            }
            return givenServerName;
        }
    }
}
