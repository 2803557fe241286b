/*
 * Checks the health of the installed security client and records the findings both as report text
 * and as keyed ResultValues. getEsetClientHealth confirms an installation in the registry. It then
 * compares the main scanner version and module builds from the registry with those parsed from
 * lastupd.ver, checks that file's age, and optionally checks the license expiry. Each stage runs
 * only while result.State is still OK, and State is only ever lowered to UNKNOWN. Version
 * mismatches count as INFORMATION. Most helpers log their own errors and return empty or default
 * values, but getLastOnlineVersion throws so the caller can tell failure kinds apart.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Xml;
using System.Collections;
using System.Text;
using QuaneVex.DataTypes.Agents;
using System.IO;

namespace QuaneVex.Agents.EsetClientAgent
{
    internal class EsetClientFunctions
    {
        private const string downloadURL = "http://um23.eset.com/eset_upt/v4/update.ver";

        /// <summary>
        /// Uses the agent class as the logger type, so both classes write under one log4net logger
        /// name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EsetClientAgent));

        /// <summary>
        /// If State is not OK on entry, only the install check runs, and Message ends up as just
        /// the header plus any install error.
        /// </summary>
        public Result getEsetClientHealth(int daysServer, bool enableLicenseCheck, Result result)
        {
            // The report text is collected here and assigned to result.Message only at the end, so
            // every path, including early failures, ends with this header.
            StringBuilder messageBuilder = new StringBuilder();
            messageBuilder.AppendLine("Eset Client Overview");
            messageBuilder.AppendLine("-----------------------------------------------");

            #region check if eset is installed
            try
            {
                // A missing installation and an exception during detection both give notInstalled
                // as UNKNOWN, and that skips every later check.
                if (!isEsetInstalled())
                {
                    messageBuilder.AppendLine("--ERROR: No ESET Security Client found (or not compatible version)");

                    result.State = ResultState.UNKNOWN;
                    result.addValue("notInstalled", new ResultValue(ResultState.UNKNOWN));
                }
            }
            catch(Exception e)
            {
                log4.Error("Eset client, detect", e);

                messageBuilder.AppendLine("No ESET Security Client found (or not compatible version)");

                result.State = ResultState.UNKNOWN;
                result.addValue("notInstalled", new ResultValue(ResultState.UNKNOWN));
            }
                
            #endregion

            if (result.State == ResultState.OK)
            {
                RegistryKey registryKey = null;
                try
                {
                    // The native path is tried first, then the Wow6432Node path, where a 32-bit
                    // client's keys appear to a 64-bit process. The key stays open until the
                    // cleanup after the catch below.
                    registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ESET\ESET Security\CurrentVersion\Info");
                    if (registryKey == null)
                        registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\ESET\ESET Security\CurrentVersion\Info");

                    if (registryKey == null)
                    {
                        result.State = ResultState.UNKNOWN;
                        messageBuilder.AppendLine("--ERROR: No ESET Security Client pattern information is available");

                        result.addValue("noPat", new ResultValue(ResultState.UNKNOWN));
                    }


                    // State still being OK here means registryKey was found and is not null.
                    if (result.State == ResultState.OK)
                    {
                        #region check if version string for scanner is available
                        // An absent ScannerVersion value falls back to the empty default and is
                        // reported under the same noPat key as a missing Info key.
                        String localScannerVersion = registryKey.GetValue("ScannerVersion", String.Empty).ToString();
                        if (localScannerVersion == String.Empty)
                        {
                            result.State = ResultState.UNKNOWN;
                            messageBuilder.AppendLine("--ERROR: No ESET Security Client pattern information is available");

                            result.addValue("noPat", new ResultValue(ResultState.UNKNOWN));
                        }
                        #endregion

                        else
                        {
                            #region get versions & update info
                            // dataFolder is either the full path of lastupd.ver or a plain folder.
                            // The two update helpers accept both, because they append
                            // Updfiles\lastupd.ver only when it is not already part of the string.
                            String dataFolder = getDataFolder();
                            // Read before the online file so a failure there does not stop it. It
                            // is only used in the module comparison further down.
                            Hashtable localVersions = getLocalVersions();
                            Hashtable onlineVersion = new Hashtable();
                            Boolean onlineStatusAvailable = true;
                            // Two failure kinds are told apart. A readable file with no recognized
                            // entries is only INFORMATION and keeps State OK. Any other failure,
                            // such as a missing or locked file, sets UNKNOWN and so skips the
                            // update and license checks.
                            try
                            {
                                onlineVersion = getLastOnlineVersion(dataFolder);
                            }
                            catch (NoOnlineDataException ex)
                            {
                                log4.Debug("Eset onlineVersion", ex);
                                messageBuilder.AppendLine("--INFO: No current online data available");
                                result.addValue("onlineIncomp", new ResultValue(ResultState.INFORMATION));
                                onlineStatusAvailable = false;
                            }
                            catch (Exception e)
                            {
                                log4.Debug("Eset onlineVersion", e);
                                result.State = ResultState.UNKNOWN;
                                messageBuilder.AppendLine("--ERROR: Failed to received online status of ESET Security Client");
                                result.addValue("onlineErr", new ResultValue(ResultState.UNKNOWN));
                                onlineStatusAvailable = false;
                            }
                            // Called even when the online read failed. A missing file yields a
                            // far-past time, and an exception yields DateTime.MinValue; both fail
                            // the age test below.
                            DateTime lastUpdateCheck = getLastUpdateCheck(dataFolder);

                            if (result.State == ResultState.OK)
                            {
                                Boolean outdated = false;

                                ResultValue updInfResult = null;

                                // Example: with daysServer 2 and the current time at noon on a
                                // Friday, a write at 11:59 on Wednesday is older than the cutoff
                                // and sets UNKNOWN, while a write at 12:01 on Wednesday passes.
                                if (lastUpdateCheck < DateTime.Now.AddDays(-daysServer))
                                {
                                    updInfResult = new ResultValue(ResultState.UNKNOWN);

                                    result.State = ResultState.UNKNOWN;
                                    messageBuilder.AppendLine("--ERROR: Last update is from " + lastUpdateCheck.ToString());
                                }
                                else
                                {
                                    updInfResult = new ResultValue(ResultState.OK);
                                    messageBuilder.AppendLine("--OK: Last update is from " + lastUpdateCheck.ToString());
                                }

                                // lastUpd is attached in both branches, so the timestamp is
                                // reported whether or not it is stale.
                                updInfResult.addValue("lastUpd", lastUpdateCheck.ToString());
                                result.addValue("updInf", updInfResult);

                                // False when the file had no recognized entries. pattInfo is then
                                // absent from the result, but the license check below still runs.
                                if (onlineStatusAvailable)
                                {
                                    messageBuilder.AppendLine();
                                    messageBuilder.AppendLine("Pattern Overview");
                                    messageBuilder.AppendLine("------------------------------------------");
                                    Boolean dataFolderErrorVersions = false;
                                    #region scanner version
                                    String onlineScannerVersion = String.Empty;
                                    try
                                    {
                                        // The Hashtable indexer returns null for a missing key, so
                                        // a file without an engine version entry throws
                                        // NullReferenceException on ToString. That case is
                                        // reported as pattBugInfo instead of failing the check.
                                        onlineScannerVersion = onlineVersion["scanner"].ToString();
                                    }
                                    catch (NullReferenceException)
                                    {
                                        log4.Debug("Onlinedata not available!");
                                        dataFolderErrorVersions = true;
                                        messageBuilder.AppendLine("INFO: Pattern versions are currently not available.");
                                        messageBuilder.AppendLine("-- This might be a short time issue which will be resolved after another pattern update.");
                                        result.addValue("pattBugInfo", new ResultValue(ResultState.INFORMATION));
                                    }

                                    // Reaching this branch means the scanner entry exists, so
                                    // repeating the lookup cannot hit the null case.
                                    if (!dataFolderErrorVersions)
                                    {
                                        ResultValue pattInfResult = new ResultValue(ResultState.INFORMATION);

                                        onlineScannerVersion = onlineVersion["scanner"].ToString();
                                        // A differing main version marks mainState INFORMATION but
                                        // leaves result.State unchanged. Versions are compared as
                                        // exact strings, so '27000' and '27000 (x)' count as
                                        // different.
                                        if (onlineScannerVersion != localScannerVersion)
                                        {
                                            pattInfResult.addValue("mainState", ResultState.INFORMATION);

                                            outdated = true;
                                            messageBuilder.AppendLine("INFO: Main pattern version online (" + onlineScannerVersion + ") differs from local (" + localScannerVersion + ")");
                                        }
                                        else
                                        {
                                            pattInfResult.addValue("mainState", ResultState.OK);
                                        }
                                        pattInfResult.addValue("mainStateStr", localScannerVersion);
                                        pattInfResult.addValue("mainOnl", onlineScannerVersion);
                                        #endregion

                                        #region heuristic version
                                        // Here and in the three blocks after it, a module is
                                        // compared only when both tables hold its key. A module
                                        // missing from either side adds no entries at all.
                                        if (localVersions.ContainsKey("heuristic") && onlineVersion.ContainsKey("heuristic"))
                                        {

                                            String localHeadlVersion = localVersions["heuristic"].ToString();
                                            String onlineHeadlVersion = onlineVersion["heuristic"].ToString();
                                            if (localHeadlVersion != onlineHeadlVersion)
                                            {
                                                outdated = true;
                                                messageBuilder.AppendLine("INFO: Heuristic pattern version online (" + onlineHeadlVersion + ") differs from local (" + localHeadlVersion + ")");
                                                pattInfResult.addValue("heurState", ResultState.INFORMATION);
                                            }
                                            else
                                            {
                                                pattInfResult.addValue("heurState", ResultState.OK);
                                            }
                                            pattInfResult.addValue("heurStateStr", localHeadlVersion);
                                            pattInfResult.addValue("heurOnl", onlineHeadlVersion);
                                        }
                                        #endregion

                                        #region archives version
                                        if (localVersions.ContainsKey("archives") && onlineVersion.ContainsKey("archives"))
                                        {

                                            String localArchVersion = localVersions["archives"].ToString();
                                            String onlineArchVersion = onlineVersion["archives"].ToString();
                                            if (localArchVersion != onlineArchVersion)
                                            {
                                                outdated = true;
                                                messageBuilder.AppendLine("INFO: Archives pattern version online (" + onlineArchVersion + ") differs from local (" + localArchVersion + ")");
                                                pattInfResult.addValue("archState", ResultState.INFORMATION);
                                            }
                                            else
                                            {
                                                pattInfResult.addValue("archState", ResultState.OK);
                                            }
                                            pattInfResult.addValue("archStateStr", localArchVersion);
                                            pattInfResult.addValue("archOnl", onlineArchVersion);
                                        }
                                        #endregion
                                        #region cleaner version
                                        if (localVersions.ContainsKey("cleaner") && onlineVersion.ContainsKey("cleaner"))
                                        {

                                            String localCleanerVersion = localVersions["cleaner"].ToString();
                                            String onlineCleanerVersion = onlineVersion["cleaner"].ToString();

                                            if (localCleanerVersion != onlineCleanerVersion)
                                            {
                                                outdated = true;
                                                messageBuilder.AppendLine("INFO: Cleaner pattern version online (" + onlineCleanerVersion + ") differs from local (" + localCleanerVersion + ")");
                                                pattInfResult.addValue("cleanState", ResultState.INFORMATION);
                                            }
                                            else
                                            {
                                                pattInfResult.addValue("cleanState", ResultState.OK);
                                            }
                                            pattInfResult.addValue("cleanStateStr", localCleanerVersion);
                                            pattInfResult.addValue("cleanOnl", onlineCleanerVersion);
                                        }
                                        #endregion
                                        #region perseus version
                                        if (localVersions.ContainsKey("perseus") && onlineVersion.ContainsKey("perseus"))
                                        {

                                            String localPerseusVersion = localVersions["perseus"].ToString();
                                            String onlinePerseusVersion = onlineVersion["perseus"].ToString();

                                            if (localPerseusVersion != onlinePerseusVersion)
                                            {
                                                outdated = true;
                                                messageBuilder.AppendLine("INFO: Perseus pattern version online (" + onlinePerseusVersion + ") differs from local (" + localPerseusVersion + ")");
                                                pattInfResult.addValue("persState", ResultState.INFORMATION);
                                            }
                                            else
                                            {
                                                pattInfResult.addValue("persState", ResultState.OK);
                                            }
                                            pattInfResult.addValue("persStateStr", localPerseusVersion);
                                            pattInfResult.addValue("persOnl", onlinePerseusVersion);
                                        }
                                        #endregion

                                        // outdated only decides whether the all-up-to-date line is
                                        // written; it never affects State.
                                        if (!outdated)
                                        {
                                            messageBuilder.AppendLine("OK: All patterns are up to date");
                                        }
                                        // pattInfo itself is always INFORMATION. The per-module OK
                                        // or INFORMATION lives in the mainState, heurState,
                                        // archState, cleanState and persState entries.
                                        result.addValue("pattInfo", pattInfResult);
                                    }
                                }

                                #region license
                                if (enableLicenseCheck)
                                {
                                    // Slot 0 holds the expiry DateTime and slot 1 the status text.
                                    // Both are null when the file is missing or unreadable, and
                                    // only a non-null slot 0 produces a license section.
                                    Object[] licStatus = getLicenseStatus(dataFolder);


                                    if (licStatus[0] != null)
                                    {

                                        messageBuilder.AppendLine();
                                        messageBuilder.AppendLine("License Overview");
                                        messageBuilder.AppendLine("-------------------------------------");

                                        DateTime licDate = (DateTime)licStatus[0];
                                        String licType = licStatus[1].ToString();
                                        // Days are rounded to one decimal and negatives are
                                        // clamped to 0. Example: 12.04 days left gives 12.0, which
                                        // is under 30, so UNKNOWN; 45.26 gives 45.3 and OK; an
                                        // expiry three days ago gives 0 and UNKNOWN.
                                        Double licDays = Math.Round((licDate - DateTime.Now).TotalDays, 1);
                                        if (licDays < 0)
                                        {
                                            licDays = 0;
                                        }

                                        ResultValue licResult = null;

                                        // Anything under 30 days, including an already expired
                                        // license, lowers the overall State, unlike a pattern
                                        // mismatch.
                                        if (licDays < 30)
                                        {
                                            licResult = new ResultValue(ResultState.UNKNOWN);
                                            result.State = ResultState.UNKNOWN;

                                            messageBuilder.AppendLine("--ERROR: License is outdated, " + licDays.ToString() + " remaining ( " + licDate.ToString() + " )");
                                        }
                                        else
                                        {
                                            licResult = new ResultValue(ResultState.OK);
                                            messageBuilder.AppendLine("--OK: License still valid for " + licDays.ToString() + " remaining ( " + licDate.ToString() + " )");
                                        }

                                        licResult.addValue("days", licDays);
                                        licResult.addValue("date", licDate.ToString());

                                        result.addValue("licInfo", licResult);
                                    }

                                }
                                #endregion
                            }
                            #endregion
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception inside the checks, such as from the registry reads or the
                    // license values, lands here. Values added before the throw stay in the
                    // result.
                    log4.Error("Eset Client funcs , exec", ex);
                    messageBuilder.AppendLine("Unknown error occured while executing our Eset Client check!");
                    result.State = ResultState.UNKNOWN;
                    result.addValue("unknownErr", new ResultValue(ResultState.UNKNOWN));
                }

                #region cleanup registry
                // Runs after the catch, so the Info key opened above is closed whether the checks
                // finished or threw.
                try
                {
                    if (registryKey != null)
                        registryKey.Close();
                }
                catch (Exception) { }
                #endregion
            }//end eset installed

           
            // Message is replaced, not appended to, so any earlier Message on the passed Result is
            // dropped.
            result.Message = messageBuilder.ToString();
            return result;
        }

        #region last update check
        /// <summary>
        /// returns date of LastWriteTime of lastUpd
        /// </summary>
        /// <returns></returns>
        private DateTime getLastUpdateCheck(String dataFolder)
        {
            // MinValue is returned if building the path or reading the time throws.
            DateTime lastUpdateCheck = DateTime.MinValue;
            try
            {
                // Accepts either a folder or the full lastupd.ver path as returned by
                // getDataFolder. The suffix is appended only in the folder case, since this is a
                // plain substring test.
                if(!dataFolder.Contains(@"Updfiles\lastupd.ver"))
                {
                    dataFolder = Path.Combine(dataFolder, @"Updfiles\lastupd.ver");
                }
                // File.GetLastWriteTime does not throw for a missing file; it returns a far-past
                // default time, which the caller treats as stale.
                lastUpdateCheck = File.GetLastWriteTime(dataFolder);

            }
            catch(Exception e)
            {
                log4.Error("Eset client, last update", e);
            }
            return lastUpdateCheck;
        }
        #endregion

        #region local versions
        /// <summary>
        /// read installed version information from registry
        /// </summary>
        /// <returns></returns>
        private Hashtable getLocalVersions()
        {
            // Keys are filled only from the registry, so the table can be partial or empty. The
            // caller compares a module only when both sides have it.
            Hashtable localVersions = new Hashtable();
            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ESET\ESET Security\CurrentVersion\InstalledVersionInfo");

                //for 64 bit
                if (registryKey == null)
                    registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\ESET\ESET Security\CurrentVersion\InstalledVersionInfo");

                // When InstalledVersionInfo has no AdvheurBuild value, the build values are read
                // from its Engines subkey instead, again trying the native path before
                // Wow6432Node.
                Boolean advHeurFound = false;
                // If neither InstalledVersionInfo path exists, registryKey is null here. The
                // resulting exception is logged and an empty table is returned.
                foreach (String valueName in registryKey.GetValueNames())
                {
                    if (valueName == "AdvheurBuild")
                    {
                        advHeurFound = true;
                    }
                }

                if(!advHeurFound)
                {
                    registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ESET\ESET Security\CurrentVersion\InstalledVersionInfo\Engines");
                    //for 64 bit
                    if (registryKey == null)
                        registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\ESET\ESET Security\CurrentVersion\InstalledVersionInfo\Engines");
                }

                foreach (String valueName in registryKey.GetValueNames())
                {
                    // Only these five value names are mapped. The keys heuristic, archives,
                    // cleaner, perseus and scanner are the ones getLastOnlineVersion produces.
                    // Value names are unique within a registry key, so Add never meets a
                    // duplicate.
                    switch (valueName)
                    {
                        case "AdvheurBuild":
                            localVersions.Add("heuristic", registryKey.GetValue("AdvheurBuild").ToString());
                            break;
                        case "ArchivesBuild":
                            localVersions.Add("archives", registryKey.GetValue("ArchivesBuild").ToString());
                            break;
                        case "CleanerBuild":
                            localVersions.Add("cleaner", registryKey.GetValue("CleanerBuild").ToString());
                            break;
                        case "PerseusBuild":
                            localVersions.Add("perseus", registryKey.GetValue("PerseusBuild").ToString());
                            break;
                        case "ScannerBuild":
                            localVersions.Add("scanner", registryKey.GetValue("ScannerBuild").ToString());
                            break;
                    }
                }
            }
            catch(Exception e)
            {
                // An exception partway through keeps the entries already added.
                log4.Error("Eset client, local versions", e);
            }
            finally
            {
                #region cleanup registry
                try
                {
                    if (registryKey != null)
                        registryKey.Close();
                }
                catch (Exception) { }
                #endregion
            }

            return localVersions;
        }
        #endregion

        #region last committed version
        /// <summary>
        /// scan data/eset/updfiles/lastupd.ver for the last committed versions of the updfiles
        /// </summary>
        /// <param name="dataFolder"></param>
        /// <returns></returns>
        private Hashtable getLastOnlineVersion(String dataFolder)
        {
            // Maps heuristic, archives, cleaner, perseus and scanner to the build or version text
            // found in lastupd.ver.
            Hashtable onlineVersion = new Hashtable();

            try
            {
                log4.Debug("dataFolder: " + dataFolder);
                if (!dataFolder.Contains(@"Updfiles\lastupd.ver"))
                {
                    dataFolder = Path.Combine(dataFolder, @"Updfiles\lastupd.ver");
                }

                String onlineValues = String.Empty;

                String keyAdv = "[ADVHEUR2]";
                String keyArchives = "[ARCHIVES2]";
                String keyCleaner = "[CLEANER2]";
                String keyPerseus = "[PERSEUS2]";
                String keyEngine = "[ENGINE2]";

                // Opened with FileShare.ReadWrite so the file can be read while another process
                // holds it open for writing. The whole content is read once and reused for both
                // the header lookup and the line scan.
                using (var stream = File.Open(dataFolder, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var reader = new StreamReader(stream))
                    {
                        onlineValues = reader.ReadToEnd();
                        // findElement picks which numbered variant of each section header is
                        // present in the file, preferring the highest number from 3 down to 0.
                        keyAdv = findElement("[ADVHEUR{0}]", onlineValues);
                        keyArchives = findElement("[ARCHIVES{0}]", onlineValues);
                        keyCleaner = findElement("[CLEANER{0}]", onlineValues);
                        keyPerseus = findElement("[PERSEUS{0}]", onlineValues);
                        keyEngine = findElement("[ENGINE{0}]", onlineValues);
                    }//end using reader
                }//end using filesystem

                log4.Debug("adv key " + keyAdv);
                using (StringReader fileReader = new StringReader(onlineValues))
                {
                    String line = string.Empty;
                    // The outer loop looks for a section header. The inner loop then reads forward
                    // to that section's first build= line (version= for the engine section) and
                    // stops. Lines the inner loop consumed are not examined again, so a header
                    // that appears before the previous section's build line is passed over.
                    while ((line = fileReader.ReadLine()) != null)
                    {
                        if (line.Contains(keyAdv))
                        {
                            while ((line = fileReader.ReadLine()) != null)
                            {
                                // Example: 'build=1234 ' splits on '=' into 'build' and '1234 ',
                                // and the second piece is trimmed to '1234'. If a line has a
                                // further '=', only the text between the first and second one is
                                // kept.
                                if (line.Contains("build="))
                                {
                                    // The first value found for a key wins and later repeats are
                                    // skipped, which also keeps Hashtable.Add from throwing on a
                                    // duplicate key.
                                    if (onlineVersion.ContainsKey("heuristic"))
                                        break;
                                    else
                                        onlineVersion.Add("heuristic", line.Split(new String[] { "=" }, StringSplitOptions.None)[1].Trim());
                                    break;
                                }
                            }
                        }
                        else if (line.Contains(keyArchives))
                        {
                            while ((line = fileReader.ReadLine()) != null)
                            {
                                if (line.Contains("build="))
                                {
                                    if (onlineVersion.ContainsKey("archives"))
                                        break;
                                    else
                                        onlineVersion.Add("archives", line.Split(new String[] { "=" }, StringSplitOptions.None)[1].Trim());
                                    break;
                                }
                            }
                        }
                        else if (line.Contains(keyCleaner))
                        {
                            while ((line = fileReader.ReadLine()) != null)
                            {
                                if (line.Contains("build="))
                                {
                                    if (onlineVersion.ContainsKey("cleaner"))
                                        break;
                                    else
                                        onlineVersion.Add("cleaner", line.Split(new String[] { "=" }, StringSplitOptions.None)[1].Trim());
                                    break;
                                }
                            }
                        }
                        else if (line.Contains(keyPerseus))
                        {
                            while ((line = fileReader.ReadLine()) != null)
                            {
                                if (line.Contains("build="))
                                {
                                    if (onlineVersion.ContainsKey("perseus"))
                                        break;
                                    else
                                        onlineVersion.Add("perseus", line.Split(new String[] { "=" }, StringSplitOptions.None)[1].Trim());
                                    break;
                                }
                            }
                        }
                        else if (line.Contains(keyEngine))
                        {
                            while ((line = fileReader.ReadLine()) != null)
                            {
                                // The engine section is read by its version= line rather than
                                // build=, and the value is stored under scanner to match the
                                // ScannerVersion value it is compared with.
                                if (line.Contains("version="))
                                {
                                    if (onlineVersion.ContainsKey("scanner"))
                                        break;
                                    else
                                        onlineVersion.Add("scanner", line.Split(new String[] { "=" }, StringSplitOptions.None)[1].Trim());
                                    break;
                                }
                            }
                        }
                    }//end while line
                    fileReader.Close();
                }//end using fileReader

            }
            catch (Exception e)
            {
                log4.Error("Eset client, online versions", e);
                // Rethrown so the caller sets onlineErr as UNKNOWN; the empty-result check below
                // is not reached in that case.
                throw e;
            }

            // A file that was read but yielded no entries raises NoOnlineDataException, which the
            // caller reports only as INFORMATION.
            if (onlineVersion.Count == 0)
            {
                throw new NoOnlineDataException("ESET version not compatible to sensor");
            }
            else
                return onlineVersion;
        }
        #endregion
        #region data folder
        /// <summary>
        /// get data folder value from Registry (native & x32 on x64)
        /// </summary>
        /// <returns></returns>
        private String getDataFolder()
        {
            //get/check lastupd.ver
            String folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"ESET\ESET File Security\Updfiles\lastupd.ver");
            // Candidate product folders under CommonApplicationData are probed in order, and the
            // first existing lastupd.ver wins. In that case the return value is the file path
            // itself, not a folder.
            if (!File.Exists(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                   @"ESET\ESET NOD32 Antivirus\Updfiles\lastupd.ver");
            if (!File.Exists(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  @"ESET\ESET NOD32 Antivirus\Updfiles\lastupd.ver");
            if (!File.Exists(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  @"ESET\ESET Endpoint Security\Updfiles\lastupd.ver");
            if (!File.Exists(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  @"ESET\ESET Mail Security\Updfiles\lastupd.ver");
            if (!File.Exists(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  @"ESET\Endpoint Antivirus\Updfiles\lastupd.ver");
            if (!File.Exists(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  @"ESET\ESET Endpoint Antivirus\Updfiles\lastupd.ver");
            if (!File.Exists(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  @"ESET\ESET Security\Updfiles\lastupd.ver");
            //für verschiedene Windows Versionen
            if(!File.Exists(folder))
            {
                // When no candidate exists, folder still holds the last candidate. Stripping two
                // levels turns it into that product folder, which is a directory, so the
                // File.Exists check below is false and the registry is consulted.
                folder = Path.GetDirectoryName(Path.GetDirectoryName(folder));
            }

            if (!File.Exists(folder))
            {
                log4.Debug("File not found, checking Registry");
                try
                {
                  RegistryKey registryKey = null;
                    registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ESET\ESET Security\CurrentVersion\Info");

                    //for 64 bit
                    if (registryKey == null)
                        registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\ESET\ESET Security\CurrentVersion\Info");

                    // AppDataDir from the Info key becomes the folder, and a missing value gives
                    // an empty string. When neither Info path exists, registryKey is null and the
                    // call throws into the catch.
                    folder = registryKey.GetValue("AppDataDir", String.Empty).ToString();
                }
                catch(Exception e)
                {
                    log4.Debug("Not found in registry, eset not installed?", e);
                    // Strips two more levels from the product folder, which leaves the
                    // CommonApplicationData root itself.
                    folder = Path.GetDirectoryName(Path.GetDirectoryName(folder));
                }
            }
            return folder;
        }
        #endregion
        #region license
        /// <summary>
        /// retrieve license status and validity, values at [0]: validity; [1]: status
        /// </summary>
        /// <returns></returns>
        private Object[] getLicenseStatus(String dataFolder)
        {
            String xmlString = String.Empty;
            // Both slots stay null unless an ACTIVE_PRODUCT element is found, and the caller reads
            // that as no license data.
            Object[] licValues = new Object[2];

            try
            {
                // A missing license file is not an error; both slots are returned null.
                dataFolder = Path.Combine(dataFolder, @"License\license.lf");
                if (File.Exists(dataFolder))
                {
                    // The file is read as UTF-16 via Encoding.Unicode. The text is then cut from
                    // the first '<?xml' to the end of the first '</ESET>', where + 7 is that tag's
                    // length, so text around the XML is dropped.
                    using (StreamReader reader = new StreamReader(dataFolder, Encoding.Unicode))
                    {
                        xmlString = reader.ReadToEnd();
                        // If '<?xml' is absent, IndexOf gives -1 and Substring throws. If
                        // '</ESET>' is absent, Remove(6) leaves at most six characters, which
                        // LoadXml rejects. Both cases land in the catch and return null slots.
                        xmlString = xmlString.Substring(xmlString.IndexOf("<?xml"));
                        xmlString = xmlString.Remove(xmlString.IndexOf("</ESET>") + 7);
                    }

                    XmlDocument xmlDoc = new XmlDocument();
                    // Setting XmlResolver to null stops the parser from resolving external
                    // references while loading.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(xmlString);

                    // Walks the top-level nodes whose first child is PRODUCT_LICENSE_FILE, then
                    // that element's children and their children. Each ACTIVE_PRODUCT found
                    // overwrites both slots, so the last one in document order wins.
                    foreach (XmlNode node in xmlDoc.ChildNodes)
                    {
                        if (node.FirstChild != null && node.FirstChild.Name == "PRODUCT_LICENSE_FILE")
                        {
                            //inner
                            XmlNode productsNode = node.FirstChild;

                            foreach (var productNode in productsNode.ChildNodes)
                            {
                                //inner innner
                                foreach (XmlNode actProduct in ((XmlNode)productNode).ChildNodes)
                                {
                                    if (actProduct.Name == "ACTIVE_PRODUCT")
                                    {
                                        // DateTime.Parse uses the current culture. A missing
                                        // attribute or an unparsable date throws into the catch,
                                        // and any slot already set stays set.
                                        licValues[0] = DateTime.Parse(actProduct.Attributes["EXPIRATION_DATE"].InnerText);
                                        licValues[1] = actProduct.Attributes["LICENSE_STATUS"].InnerText;
                                    }
                                }

                            }

                        }
                    }
                }//end if file exists
            }
            catch(Exception e)
            {
                log4.Debug("ESET, license data error", e);
            }

            return licValues;
        }
        #endregion

        #region is installed check
        /// <summary>
        /// check if eset has basic registry entries
        /// </summary>
        /// <returns></returns>
        public Boolean isEsetInstalled()
        {
            // Looks for InstalledVersionInfo first and then Info, each time trying the 32-bit
            // registry view before the 64-bit view. A client registered under either view is found
            // whatever this process's bitness.
            Boolean esetInstalled = false;
            RegistryKey registryKey = null;
            RegistryKey registryKey64 = null;
            try
            {
                registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using (registryKey = registryKey.OpenSubKey(@"SOFTWARE\ESET\ESET Security\CurrentVersion\InstalledVersionInfo"))
                {
                    if (registryKey == null)
                    {
                        registryKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                        registryKey64 = registryKey64.OpenSubKey(@"SOFTWARE\ESET\ESET Security\CurrentVersion\InstalledVersionInfo");
                    }
                    // Installed means either view's key opened; no values are read from it.
                    if (registryKey != null || registryKey64 != null)
                    {
                        esetInstalled = true;
                    }
                }

                if (!esetInstalled)
                {
                    registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    using (registryKey = registryKey.OpenSubKey(@"SOFTWARE\ESET\ESET Security\CurrentVersion\Info"))
                    {
                        if (registryKey == null)
                        {
                            registryKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                            registryKey64 = registryKey64.OpenSubKey(@"SOFTWARE\ESET\ESET Security\CurrentVersion\Info");
                        }
                        if (registryKey != null || registryKey64 != null)
                        {
                            esetInstalled = true;
                        }
                    }
                }//end if !esetInstalled
                log4.Debug("installation of ESET detected: " + esetInstalled);
            }
            catch (Exception ex)
            {
                // Any exception is logged at debug level and reported as not installed.
                log4.Debug("exception occured", ex);
            }
            finally
            {
                #region cleanup registry
                try
                {
                    if (registryKey != null)
                        registryKey.Close();
                    if (registryKey64 != null)
                        registryKey64.Close();
                }
                catch (Exception) { }
                #endregion
            }

            return esetInstalled;
        }
        #endregion

        public String findElement(String name, String fileContent)
        {
            // The default when no variant is present is the header with 2, for example
            // '[ENGINE2]'.
            String returnName = String.Format(name, 2);
            // Example: for '[ARCHIVES{0}]' and a file containing only '[ARCHIVES1]', 3 and 2 are
            // absent, 1 matches, and '[ARCHIVES1]' is returned. If both 3 and 1 appear, 3 wins.
            for (int i = 3; i >= 0; i--)
            {
                String format = String.Format(name, i);
                if (fileContent.Contains(format))
                {
                    returnName = format;
                    break;
                }
            }
            return returnName;
        }
    }

    /// <summary>
    /// Signals that lastupd.ver was read without error but no recognized entry was found.
    /// getEsetClientHealth catches it separately from other exceptions so it can report INFORMATION
    /// instead of UNKNOWN.
    /// </summary>
    internal class NoOnlineDataException : Exception
    {
        public NoOnlineDataException() { }

        public NoOnlineDataException(String message)
            : base(message) { }

        public NoOnlineDataException(String message, Exception innerException)
            : base(message, innerException) { }
    }
}
