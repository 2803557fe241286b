/*
 * Runs the Arcserve UDP datastore command-line utility and turns its text output into a monitoring
 * Result. The install folder comes from one of two registry keys. Under its BIN folder,
 * as_dsmgr.exe is preferred over ca_dsmgr.exe, and the chosen file name also selects the per-store
 * argument. getArcServeUPDDSStatus lists stores with /ListDS and fills one DataStoreInfo per store
 * from a second call. It then checks five usage percentages against the limits and records values,
 * measurements and a text report. getDataStores follows the same listing path but collects only
 * deduplication flags.
 */
using Microsoft.Win32;
using log4net;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace QuaneVex.Agents.ArcServeUDPDatastoreAgent
{
    public class ArcServeUdpDSFuncs
    {
        /// <summary>
        /// The logger is keyed on the agent type, so this class logs under the same name as the
        /// agent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ArcServeUDPDatastoreAgent));

        /// <summary>
        /// return the complete ArcServeUPD DS report for the Result
        /// </summary>
        public Result getArcServeUPDDSStatus(double maxUsageVol, double maxUsageHash, double maxUsageIndex, double maxUsageData, double maxUsageRAM, string ignoredDatastoresRAW, string ignoreDeduplicatedDSRaw, Result result)
        {
            // The report text is built across both phases and copied into result.Message only at
            // the end, so even an early error produces the heading plus its error line.
            StringBuilder message = new StringBuilder();
            message.AppendLine("ArcServe UDP Datastore Overview");
            message.AppendLine("-----------------------------------------------------");
            // fullPath stays empty unless the install folder exists. Every failure in this phase
            // sets Error, which stops the second phase from running with an empty or missing
            // utility path.
            string fullPath = String.Empty;
            try
            {
                // Measurements are percentages. Each reported store adds five named values, for
                // example "DS1 Volume usage" and "DS1 RAM usage".
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);
                string installPath = getInstallPath();

                // An empty path means neither registry key gave a value; a path that no longer
                // exists on disk is reported the same way as notInstalled.
                if (String.IsNullOrEmpty(installPath))
                {
                    result.State = ResultState.Error;
                    message.AppendLine("--ERROR: The product could not be found on this system!");
                    result.addValue("notInstalled", new ResultValue(ResultState.Error));
                }
                else if (!Directory.Exists(installPath))
                {
                    result.State = ResultState.Error;
                    message.AppendLine("--ERROR: The product could not be found on this system!");
                    result.addValue("notInstalled", new ResultValue(ResultState.Error));
                }
                else
                {
                    // as_dsmgr.exe is tried first and ca_dsmgr.exe only when it is absent; if
                    // neither exists, the check fails with dsUtilMiss.
                    fullPath = Path.Combine(installPath, @"BIN\as_dsmgr.exe");
                    if (!File.Exists(fullPath))
                    {
                        fullPath = Path.Combine(installPath, @"BIN\ca_dsmgr.exe");
                        if (!File.Exists(fullPath))
                        {
                            result.State = ResultState.Error;
                            message.AppendLine("--ERROR: We could not find the datastore utility! (supported are as_dsmgr.exe and ca_dsmgr.exe)");
                            result.addValue("dsUtilMiss", new ResultValue(ResultState.Error));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("ArcServe UDP DS, init data", e);
                message.AppendLine("An unknown error has occured during the initialisation of our ArcServe UDP DS check");
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // The per-store checks run only while the state is still Ok. Any Error set during
            // initialisation, or passed in by the caller, skips them.
            if (result.State == ResultState.Ok)
            {
                List<string> ignoredDSDedupList = new List<string>();
                // Stores named in this list are reported as Info instead of Error when their
                // deduplication is off.
                if (!String.IsNullOrEmpty(ignoreDeduplicatedDSRaw))
                {
                    ignoredDSDedupList = OCCRemoteListParser.parseRemoteList(ignoreDeduplicatedDSRaw);
                }


                // Stores named here are skipped completely: they are not counted, reported or
                // measured.
                List<string> ignoreDS = OCCRemoteListParser.parseRemoteList(ignoredDatastoresRAW);

                try
                {
                    // The /ListDS output yields stores that carry only Name and Id. Their sizes
                    // and states come from the per-store call further down.
                    string dataStoreList = this.startUtility(fullPath, "/ListDS");
                    List<DataStoreInfo> parsedInfo = this.parseDataStoreListData(dataStoreList);


                    int dsCount = 0;
                    int dsGoodCount = 0;

                    List<ResultValue> dsInfos = new List<ResultValue>();
                    foreach (DataStoreInfo item in parsedInfo)
                    {
                        bool isGood = true;

                        ResultValue dsInfo = new ResultValue(ResultState.Info);

                        string dataStateInfo = string.Empty;

                        // The quoted form is used only on the command line; both ignore lists are
                        // matched against the unquoted name.
                        string dsName = quoteDataStoreName(item.Name);
                        log4.Debug("dsName: " + dsName);
                        // Matching uses List.Contains on strings, so it is exact and
                        // case-sensitive. If every listed store is ignored, dsCount stays 0 and
                        // the run ends with noDSFound.
                        if (ignoreDS.Count > 0 && ignoreDS.Contains(item.Name))
                        {
                            log4.Debug("Ignoring DS: " + item.Name);
                            continue;
                        }
                        dsCount++;



                        // ca_dsmgr.exe takes /DSSta and as_dsmgr.exe takes /DSStat. A blank reply
                        // is retried once after a 5 second pause. A second blank reply leaves the
                        // DataStoreInfo defaults, so the store shows as down with deduplication
                        // off.
                        if (fullPath.EndsWith("ca_dsmgr.exe"))
                        {
                            dataStateInfo = this.startUtility(fullPath, "/DSSta " + dsName);
                            if (String.IsNullOrWhiteSpace(dataStateInfo))
                            {
                                System.Threading.Thread.Sleep(5000);
                                dataStateInfo = this.startUtility(fullPath, "/DSSta " + dsName);
                            }
                        }
                        else
                        {
                            dataStateInfo = this.startUtility(fullPath, "/DSStat " + dsName);
                            if (String.IsNullOrWhiteSpace(dataStateInfo))
                            {
                                System.Threading.Thread.Sleep(5000);
                                dataStateInfo = this.startUtility(fullPath, "/DSStat " + dsName);
                            }
                        }

                        log4.Debug("Parsing following contents: " + Environment.NewLine + dataStateInfo);
                        // Parsing fills this DataStoreInfo in place. A size it cannot read throws
                        // out of the loop into the catch below, so later stores go unreported and
                        // no dsInfo aggregate is added.
                        item.parseExtendedDataStoreInfo(dataStateInfo);
                        message.AppendLine("---Name: " + item.Name);
                        dsInfo.addValue("name", item.Name);

                        // Disabled deduplication is an Error unless the store is in the dedup
                        // ignore list. There it is only Info and does not affect isGood.
                        if (item.DeduplicationEnabled)
                        {
                            message.AppendLine("------OK: deduplication activated");
                            dsInfo.addValue("dedupState", ResultState.Ok);
                        }
                        else
                        {
                            if (ignoredDSDedupList.Contains(item.Name))
                            {
                                message.AppendLine("------INFO: deduplication disabled as selected");
                                dsInfo.addValue("dedupState", ResultState.Info);
                            }
                            else
                            {
                                message.AppendLine("------ERROR: deduplication disabled");
                                dsInfo.addValue("dedupState", ResultState.Error);
                                result.State = ResultState.Error;
                                isGood = false;
                            }
                        }

                        // Only Running passes. Any other parsed state, including an undefined
                        // number cast to the enum, is reported as down.
                        if (item.Overallstate == DSOverallState.Running)
                        {
                            message.AppendLine("------OK: Overall Status is running");
                            dsInfo.addValue("ovState", ResultState.Ok);
                        }
                        else
                        {
                            message.AppendLine("------ERROR: Overall Status is down");
                            dsInfo.addValue("ovState", ResultState.Error);
                            result.State = ResultState.Error;
                            isGood = false;
                        }
                        dsInfo.addValue("ovStateStr", item.Overallstate.ToString());


                        //Vol
                        if (maxUsageVol > 0)
                        {
                            // A limit above 0 enables the check, and a value at or under it
                            // passes: with a limit of 90, a usage of 90.0 is OK and 90.1 is Error.
                            // A limit of 0 or less only reports the value as Info.
                            if (item.VolumeUsage <= maxUsageVol)
                            {
                                message.AppendLine("------OK: Volume usage is " + item.VolumeUsage.ToString() + "%");
                                dsInfo.addValue("volState", ResultState.Ok);
                            }
                            else
                            {
                                message.AppendLine("------ERROR: Volume usage is " + item.VolumeUsage.ToString() + "%");
                                dsInfo.addValue("volState", ResultState.Error);
                                result.State = ResultState.Error;
                                isGood = false;
                            }
                        }
                        else
                        {
                            message.AppendLine("------INFO: Volume usage is " + item.VolumeUsage.ToString() + "%");
                            dsInfo.addValue("volState", ResultState.Info);
                        }

                        dsInfo.addValue("volPerc", item.VolumeUsage);
                        // Totals and free sizes are passed through changeToGB, which treats the
                        // stored figure as bytes and rounds to two decimals.
                        dsInfo.addValue("volTot", changeToGB(item.TotalVolume));
                        dsInfo.addValue("volAvail", changeToGB(item.FreeVolume));
                        result.MeasurementValues.setValue(item.Name + " Volume usage", item.VolumeUsage);
                        //Index

                        if (maxUsageIndex > 0)
                        {
                            // Index, hash, data and RAM follow the same rule as volume: a limit
                            // above 0 compares, otherwise the value is only reported as Info.
                            if (item.IndexUsage <= maxUsageIndex)
                            {
                                message.AppendLine("------OK: Index usage is " + item.IndexUsage.ToString() + "%");
                                dsInfo.addValue("indState", ResultState.Ok);
                            }
                            else
                            {
                                message.AppendLine("------ERROR: Index usage is " + item.IndexUsage.ToString() + "%");
                                dsInfo.addValue("indState", ResultState.Error);
                                result.State = ResultState.Error;
                                isGood = false;
                            }
                        }
                        else
                        {
                            message.AppendLine("------INFO: Index usage is " + item.IndexUsage.ToString() + "%");
                            dsInfo.addValue("indState", ResultState.Info);
                        }
                        result.MeasurementValues.setValue(item.Name + " Index usage", item.IndexUsage);
                        dsInfo.addValue("indPerc", item.IndexUsage);
                        dsInfo.addValue("indTot", changeToGB(item.TotalIndex));
                        dsInfo.addValue("indAvail", changeToGB(item.FreeIndex));

                        //hash
                        if (maxUsageHash > 0)
                        {
                            if (item.HashUsage <= maxUsageHash)
                            {
                                message.AppendLine("------OK: Hash usage is " + item.HashUsage.ToString() + "%");
                                dsInfo.addValue("hashState", ResultState.Ok);
                            }
                            else
                            {
                                message.AppendLine("------ERROR: Hash usage is " + item.HashUsage.ToString() + "%");
                                dsInfo.addValue("hashState", ResultState.Error);
                                result.State = ResultState.Error;
                                isGood = false;
                            }
                        }
                        else
                        {
                            message.AppendLine("------INFO: Hash usage is " + item.HashUsage.ToString() + "%");
                            dsInfo.addValue("hashState", ResultState.Info);
                        }
                        result.MeasurementValues.setValue(item.Name + " Hash usage", item.HashUsage);
                        dsInfo.addValue("hashPerc", item.HashUsage);
                        dsInfo.addValue("hashTot", changeToGB(item.TotalHash));
                        dsInfo.addValue("hashAvail", changeToGB(item.FreeHash));

                        //Data
                        if (maxUsageData > 0)
                        {
                            if (item.DataUsage <= maxUsageData)
                            {
                                message.AppendLine("------OK: Data usage is " + item.DataUsage.ToString() + "%");
                                dsInfo.addValue("dataState", ResultState.Ok);
                            }
                            else
                            {
                                message.AppendLine("------ERROR: Data usage is " + item.DataUsage.ToString() + "%");
                                dsInfo.addValue("dataState", ResultState.Error);
                                result.State = ResultState.Error;
                                isGood = false;
                            }
                        }
                        else
                        {
                            message.AppendLine("------INFO: Data usage is " + item.DataUsage.ToString() + "%");
                            dsInfo.addValue("dataState", ResultState.Info);
                        }
                        result.MeasurementValues.setValue(item.Name + " Data usage", item.DataUsage);
                        dsInfo.addValue("dataPerc", item.DataUsage);
                        dsInfo.addValue("dataTot", changeToGB(item.TotalData));
                        dsInfo.addValue("dataAvail", changeToGB(item.FreeData));

                        //RAM
                        if (maxUsageRAM > 0)
                        {
                            if (item.RAMUsage <= maxUsageRAM)
                            {
                                message.AppendLine("------OK: RAM usage is " + item.RAMUsage.ToString() + "%");
                                dsInfo.addValue("ramState", ResultState.Ok);
                            }
                            else
                            {
                                message.AppendLine("------ERROR: RAM usage is " + item.RAMUsage.ToString() + "%");
                                dsInfo.addValue("ramState", ResultState.Error);
                                result.State = ResultState.Error;
                                isGood = false;
                            }
                        }
                        else
                        {
                            message.AppendLine("------INFO: RAM usage is " + item.RAMUsage.ToString() + "%");
                            dsInfo.addValue("ramState", ResultState.Info);
                        }
                        dsInfo.addValue("ramPerc", item.RAMUsage);
                        dsInfo.addValue("ramTot", changeToGB(item.TotalRAM));
                        dsInfo.addValue("ramAvail", changeToGB(item.FreeRAM));
                        message.AppendLine();
                        result.MeasurementValues.setValue(item.Name + " RAM usage", item.RAMUsage);
                        // A store counts as good only if none of its checks set Error. The Info
                        // result for an ignored dedup setting does not count against it.
                        if (isGood)
                        {
                            dsGoodCount++;
                        }
                        dsInfos.Add(dsInfo);

                    }
                    // The aggregate is Ok only when every reported store was good, so 3 stores
                    // with 2 good gives Error. Each per-store value is nested under "items".
                    if (dsInfos.Count > 0)
                    {
                        ResultValue dsInfoOOVal = null;
                        if (dsInfos.Count == dsGoodCount)
                        {
                            dsInfoOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            dsInfoOOVal = new ResultValue(ResultState.Error);
                        }
                        dsInfos.ForEach((ResultValue items) =>
                        {
                            dsInfoOOVal.addValue("items", items);
                        });
                        result.addValue("dsInfo", dsInfoOOVal);
                    }
                    else
                    {
                        // Reached when no store was reported: the listing gave none, none could be
                        // parsed, or every store was on the ignore list.
                        if (dsCount == 0)
                        {
                            result.State = ResultState.Error;
                            result.addValue("noDSFound", new ResultValue(ResultState.Error));
                            message.AppendLine("--ERROR: No datastores found!");
                        }
                    }


                }
                catch (Exception e)
                {
                    // Any exception in the per-store phase, such as a size that will not parse,
                    // sets unknownErr. The report text gathered so far is kept in the message.
                    log4.Debug("ArcServe UDP DS, exec data", e);
                    message.AppendLine("An unknown error has occured during the execution of our ArcServe UDP DS check");
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// A store begins at a "Data store[" line and takes its name from a "Name:" line. It is
        /// added only when its "Identifier:" line arrives, which also closes the block. Lines
        /// before the first header or after an identifier are ignored. On an exception the error is
        /// logged and the stores parsed so far are returned.
        /// </summary>
        private List<DataStoreInfo> parseDataStoreListData(string output)
        {
            List<DataStoreInfo> dataStores = new List<DataStoreInfo>();
            try
            {
                string line = string.Empty;
                using (var sr = new StringReader(output))
                {
                    DataStoreInfo currentDS = null;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.Trim() == string.Empty)
                        {
                            continue;
                        }

                        if (line.StartsWith("Data store["))
                        {
                            currentDS = new DataStoreInfo();
                        }

                        if (line.StartsWith("Name:") && currentDS != null)
                        {
                            // Splitting on ":" keeps the text between the first and second colon,
                            // trimmed.
                            currentDS.Name = line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim();
                        }

                        if (line.StartsWith("Identifier:") && currentDS != null)
                        {
                            currentDS.Id = line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim();
                            dataStores.Add(currentDS);
                            currentDS = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("ArcServe UDP DS, parsing list error", e);
            }
            return dataStores;
        }

        /// <summary>
        /// Runs the utility without a window, from its own folder, and returns everything it writes
        /// to standard output. Standard error is not redirected, and the call blocks until the
        /// output stream closes. A failure to start or read is logged and yields an empty string,
        /// which callers treat like no output.
        /// </summary>
        private string startUtility(string path, string args)
        {
            Process process = null;
            string output = string.Empty;
            try
            {
                process = new Process();
                ProcessStartInfo info = new ProcessStartInfo(path, args);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.WorkingDirectory = Path.GetDirectoryName(path);

                process.StartInfo = info;
                process.Start();

                output = process.StandardOutput.ReadToEnd();

            }
            catch (Exception e)
            {
                log4.Error("ArcServe DS startUtility with args " + args, e);
            }
            finally
            {
                if (process != null)
                {
                    // Close releases the process resources whether or not the read succeeded.
                    process.Close();
                }
            }
            return output;
        }

        /// <summary>
        /// wheter the product is installed or not
        /// </summary>
        public bool isInstalled()
        {
            // Installed means only that a registry key gave a non-empty Path; whether the folder
            // exists is not checked here.
            bool isInstalled = false;
            var installPath = getInstallPath();
            if (!String.IsNullOrEmpty(installPath))
            {
                isInstalled = true;
            }
            return isInstalled;
        }

        //SOFTWARE\Arcserve\Unified Data Protection\Engine\InstallPath
        private string getInstallPath()
        {
            // Any registry error leaves this empty, which callers read as "not installed".
            string installPath = String.Empty;
            RegistryKey key = null;
            try
            {
                // The Arcserve key is tried first, then the CA key. In each, the value named
                // "Path" is read, defaulting to an empty string.
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Arcserve\Unified Data Protection\Engine\InstallPath");

                if (key != null)
                {
                    installPath = key.GetValue("Path", String.Empty).ToString();
                }
                else
                {
                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CA\ARCserve Unified Data Protection\Engine\InstallPath");

                    if (key != null)
                    {
                        installPath = key.GetValue("Path", String.Empty).ToString();
                    }
                }

            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        // The key is closed in finally so the handle is released on every path; a
                        // failure while closing is swallowed.
                        key.Close();
                        key = null;
                    }
                }
                catch (Exception)
                { }
            }
            return installPath;
        }

        private static string quoteDataStoreName(string name)
        {
            // A name holding a space or a double quote is wrapped in quotes, with inner quotes
            // escaped by a backslash: My DS becomes "My DS", and a"b becomes "a\"b". Other names
            // are passed as they are.
            if (name.Contains(" ") || name.Contains("\""))
            {
                return "\"" + name.Replace("\"", "\\\"") + "\"";
            }
            return name;
        }

        /// <summary>
        /// returns the Name of the datastore and wheter or not its configured to be deduplicated
        /// </summary>
        public Dictionary<string, bool> getDataStores()
        {
            // Returns an empty dictionary when neither utility file is found. getRemoteData
            // reports that the same way as a store list with no entries.
            Dictionary<string, bool> dataStores = new Dictionary<string, bool>();

            string installPath = getInstallPath();

            string cmdPath = Path.Combine(installPath, @"BIN\as_dsmgr.exe");
            if (!File.Exists(cmdPath))
            {
                cmdPath = Path.Combine(installPath, @"BIN\ca_dsmgr.exe");
                if (!File.Exists(cmdPath))
                {
                    log4.Debug("Cmdpath not found");
                    return dataStores;
                }
            }

            string dataStoreList = this.startUtility(cmdPath, "/ListDS");

            List<DataStoreInfo> parsedInfo = this.parseDataStoreListData(dataStoreList);
            foreach (DataStoreInfo item in parsedInfo)
            {
                // Uses the same argument choice per utility as the status check, but without the
                // retry on empty output.
                item.parseExtendedDataStoreInfo(this.startUtility(cmdPath, (cmdPath.EndsWith("ca_dsmgr.exe") ? "/DSSta " : "/DSStat ") + quoteDataStoreName(item.Name)));
                // Dictionary.Add throws on a repeated store name, which ends the whole call.
                dataStores.Add(item.Name, item.DeduplicationEnabled);
            }

            return dataStores;
        }

        public Result getArcServeUPDDSStatus(double maxUsageVol, double maxUsageHash, double maxUsageIndex, double maxUsageData, double maxUsageRAM, Result result)
        {
            // Passes empty strings for both lists. The dedup ignore list then stays empty, so
            // disabled deduplication is always an Error.
            return getArcServeUPDDSStatus(maxUsageVol, maxUsageHash, maxUsageIndex, maxUsageData, maxUsageRAM, "", "", result);
        }

        /// <summary>
        /// return the memory size in GB
        /// </summary>
        public double changeToGB(long byteValue)
        {
            double ret = 0;
            try
            {
                // The division runs in floating point: 5368709120 gives 5.0 and 1610612736 gives
                // 1.5, before rounding to two decimals.
                ret = byteValue / 1024f / 1024f / 1024f;
            }
            catch (Exception)
            {
                ret = byteValue;
            }
            return Math.Round(ret, 2);
        }
    }
}
