/*
 * Builds a Sophos AV Cloud health report from values under the Sophos key in HKLM, read through
 * the 32-bit Wow6432Node view when the OS reports 64-bit. getSophosAVInformation first checks that
 * the Sophos key exists and records product and application versions, then, only if the result is
 * still OK, checks how old the last update is and whether a reboot is pending. All registry reads
 * go through getInformationFromRegistry, which turns one section of values into a string
 * dictionary. Each failure sets the result to Error, adds a named error value and appends a line
 * to a text message that becomes result.Message.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace QuaneVex.Agents.SophosAVCloudAgent
{
    /// <summary>
    /// Holds no state between checks except healthStateDict, which is replaced at the start of each
    /// getSophosAVInformation call.
    /// </summary>
    public class SophosAVCloudAgentFuncs
    {
        /// <summary>
        /// Filled only by getInfectionInfoFromRegistry with the HealthNotification status; keyed by
        /// "HealthStatus".
        /// </summary>
        private Dictionary<string, int> healthStateDict = new Dictionary<string, int>();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosAVCloudAgent));

        /// <summary>
        /// Overload that treats a pending reboot as an error, the same as passing ignoreReboot =
        /// false.
        /// </summary>
        public Result getSophosAVInformation(double maxDays, Result result)
        {
            return getSophosAVInformation(maxDays, false, result);
        }

        /// <summary>
        /// maxDays is compared against the age in days of the last update using a strict
        /// greater-than. The passed-in result is changed in place and also returned, so the
        /// caller's State must be OK on entry or the update section is skipped.
        /// </summary>
        public Result getSophosAVInformation(double maxDays, bool ignoreReboot, Result result)
        {
            StringBuilder message = new StringBuilder();
            // A fresh dictionary is needed because healthStateDict.Add would throw on a duplicate
            // "HealthStatus" key if the instance is reused for a second check.
            healthStateDict = new Dictionary<string, int>();

            try
            {
                message.AppendLine();
                message.AppendLine("Sophos AV Cloud");
                message.AppendLine("------------------------------------");
                message.AppendLine();

                // isInstalled only tests that the Sophos key opens; it does not look at any subkey
                // or value.
                if (!isInstalled())
                {
                    message.AppendLine("The product is not installed!");
                    result.State = ResultState.Error;
                    result.addValue("notInstalledErr", new ResultValue(ResultState.Error));
                }
                else
                {
                    #region product information
                    #region get product version
                    // Starts as Warning and keeps that state even when versions are found; only
                    // its added values change.
                    ResultValue productInfo = new ResultValue(ResultState.Warning);
                    try
                    {
                        var productInformationData = getInformationFromRegistry("product");

                        // An empty dictionary means the AutoUpdate key or a value in it was
                        // missing, and the section is skipped without error. If only some values
                        // were read, for example ProductVersion but not Platform, Count is 1 and
                        // the indexer below throws KeyNotFoundException, which the outer catch
                        // turns into noProductInfoErr.
                        if (productInformationData.Count != 0)
                        {
                            productInfo.addValue("platform", productInformationData["Platform"]);
                            productInfo.addValue("productVersion", productInformationData["ProductVersion"]);

                            message.AppendLine("--Product Version: " + productInformationData["ProductVersion"]);
                            message.AppendLine("--Platform: " + productInformationData["Platform"]);

                            log4.Debug("--Installation path: " + productInformationData["Installation Path"]);
                        }

                        #region get application version
                        // Nested so that missing application version data is only logged and does
                        // not mark the product information as failed.
                        try
                        {
                            var applicationVersion = getInformationFromRegistry("application");

                            if (applicationVersion.Count != 0)
                            {
                                message.AppendLine("--Application Version: " + applicationVersion["MarketingVersion"]);
                                message.AppendLine("--Support Version: " + applicationVersion["SupportVersion"]);

                                productInfo.addValue("MarketingVersion", applicationVersion["MarketingVersion"]);
                                productInfo.addValue("SupportVersion", applicationVersion["SupportVersion"]);
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("Sophos Sophos AV Cloud no application version information", ex);
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        // Reached when the product dictionary was only partly filled, since
                        // getInformationFromRegistry swallows its own exceptions and returns
                        // whatever it added before the failure.
                        log4.Debug("Sophos Sophos AV Cloud no product information", ex);
                        message.AppendLine("Could not retrieve product information about your Sophos AV Cloud device!");
                        result.State = ResultState.Error;
                        result.addValue("noProductInfoErr", new ResultValue(ResultState.Error));

                    }

                    // Added even after a failure, so productInfo may hold no values.
                    result.addValue("productInfo", productInfo);
                    #endregion
                    #endregion
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Sophos Sophos AV Cloud init", ex);
                message.AppendLine("An unknown error has occured in during the initialisation of our Sophos AV Cloud check!");
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            #region update time from registry
            // Any earlier Error (not installed, product info failure, unexpected exception) skips
            // the update check entirely, so only one error path shows up in the message.
            if (result.State == ResultState.OK)
            {
                message.AppendLine();
                message.AppendLine("Update Status");
                message.AppendLine("------------------------------------");
                message.AppendLine();

                try
                {
                    // Starts empty so the Count check after the try still works if the read throws
                    // before assignment.
                    var updateData = new Dictionary<string, string>();
                    try
                    {
                        #region Update registry info

                        // Returns LastUpdateTime alone when the VolatileFlags subkey or its
                        // RebootRequired value is absent, and an empty dictionary when
                        // UpdateStatus is missing.
                        updateData = getInformationFromRegistry("update");
                        if (updateData.Count != 0)
                        {
                            bool isRebootRequired = false;
                            ResultValue updateInfo = new ResultValue(ResultState.Warning);
                            // LastUpdateTime is always the first entry added, so a non-empty
                            // dictionary always has it; text that is not a 64-bit integer throws
                            // and is reported as updateInfoErr.
                            DateTime lastUpdate = DateTools.UnixTimeStampToDateTime(Int64.Parse(updateData["LastUpdateTime"]));
                            int rebootRequired = 0;
                            try
                            {
                                // A missing RebootRequired entry or non-numeric text leaves
                                // rebootRequired at 0, so the machine is treated as not needing a
                                // reboot.
                                rebootRequired = Int32.Parse(updateData["RebootRequired"]);
                            }
                            catch (Exception)
                            {
                                
                            }

                            
                            // Example: with maxDays = 3, an update 4.5 days old gives 4.5 > 3 and
                            // an Error, while one exactly 3.0 days old is not greater and counts
                            // as up to date.
                            if ((DateTime.Now - lastUpdate).TotalDays > maxDays)
                            {
                                result.State = ResultState.Error;
                                message.AppendLine("--" + ResultState.Error.ToString() + ": the last update on " + lastUpdate + " is older than " + maxDays + " days.");
                                updateInfo.addValue("lastUpdateTime", lastUpdate);
                                updateInfo.addValue("updateState", ResultState.Error);
                                updateInfo.addValue("maxDays", maxDays);
                                // Setting this flag here makes summaryState Error for an outdated
                                // update as well as for a pending reboot.
                                isRebootRequired = true;
                            }
                            else
                            {
                                message.AppendLine("--" + ResultState.OK.ToString() + ": Sophos AV Cloud is up tp date!");
                                updateInfo.addValue("lastUpdateTime", lastUpdate);
                                updateInfo.addValue("updateState", ResultState.OK);
                            }

                            // Any non-zero value, not only 1, counts as a pending reboot.
                            if (rebootRequired != 0)
                            {
                                // With ignoreReboot the reboot is reported as Warning and neither
                                // result.State nor summaryState is changed by it.
                                if (ignoreReboot)
                                {
                                    message.AppendLine("--" + ResultState.Warning.ToString() + ": Reboot required!");
                                    updateInfo.addValue("rebootState", ResultState.Warning);

                                }
                                else
                                {
                                    result.State = ResultState.Error;
                                    message.AppendLine("--" + ResultState.Error.ToString() + ": Reboot required!");
                                    updateInfo.addValue("rebootState", ResultState.Error);
                                    isRebootRequired = true;
                                }
                                // Added whenever a reboot is pending, whether or not it was
                                // ignored.
                                updateInfo.addValue("isRebReq", "reboot required");
                            }
                            else
                            {
                                message.AppendLine("--" + ResultState.OK.ToString() + ": no reboot needed");
                            }

                            // summaryState is Error when the update is too old or a reboot is
                            // pending and not ignored; otherwise OK.
                            if (isRebootRequired)
                            {
                                updateInfo.addValue("summaryState", ResultState.Error);
                            }
                            else
                            {
                                updateInfo.addValue("summaryState", ResultState.OK);
                            }

                            result.addValue("updateInfo", updateInfo);
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("UpdateInfo error: ", ex);
                        message.AppendLine("Could not retrieve information about the last update time.");
                        result.State = ResultState.Error;
                        result.addValue("updateInfoErr", new ResultValue(ResultState.Error));
                    }

                    // An empty update dictionary with no other error means the UpdateStatus key
                    // was missing, and that is reported as the product not being installed.
                    if (updateData.Count == 0 && result.State == ResultState.OK)
                    {
                        message.AppendLine("The product is not installed!");
                        result.State = ResultState.Error;
                        result.addValue("notInstalledErr", new ResultValue(ResultState.Error));
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("Sophos AV Cloud funcs: ", ex);
                    message.AppendLine("An unknown error has occured in during the execution of our Sophos AV Cloud check!");
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }
            #endregion

            // The message is set on every path, including the not-installed and error paths,
            // replacing any earlier message on result.
            result.Message = message.ToString();
            return result;
        }

        #region infection check
        /// <summary>
        /// Reads five detection counters from SAVService\Status\Infected and stores the
        /// HealthNotification status in healthStateDict rather than the returned dictionary.
        /// </summary>
        private Dictionary<string, int> getInfectionInfoFromRegistry()
        {
            Dictionary<string, int> dataDict = new Dictionary<string, int>();

            string subkeyPath = string.Empty;

            try
            {
                // Architecture 64 selects the Wow6432Node path so the 32-bit registry view is
                // read.
                if (OSTools.getArchitecture() == 64)
                {
                    subkeyPath = @"SOFTWARE\Wow6432Node\Sophos";
                }
                else
                {
                    subkeyPath = @"SOFTWARE\Sophos";
                }

                log4.Debug("os is " + OSTools.getArchitecture().ToString());

                //Get the values we need
                using (RegistryKey hive = Registry.LocalMachine.OpenSubKey(subkeyPath))
                {
                    if (hive != null)
                    {
                        using (RegistryKey key = hive.OpenSubKey("SAVService\\Status\\Infected"))
                        {
                            if (key != null)
                            {
                                // A missing value makes ToString throw; the counters added so far
                                // stay in dataDict and the rest are skipped.
                                dataDict.Add("CtrlAppDetec",int.Parse(key.GetValue("ControlledAppDetected").ToString()));
                                dataDict.Add("MalwareDetec", int.Parse(key.GetValue("MalwareDetected").ToString()));
                                dataDict.Add("PUADetec", int.Parse(key.GetValue("PUADetected").ToString()));
                                dataDict.Add("SuspBehavDetec", int.Parse(key.GetValue("SuspiciousBehaviorDetected").ToString()));
                                dataDict.Add("SuspFileDetec", int.Parse(key.GetValue("SuspiciousFileDetected").ToString()));
                               
                                using (RegistryKey healthStatusKey = key.OpenSubKey("HealthNotification"))
                                {
                                    if (healthStatusKey != null)
                                    {
                                        // Add throws if HealthStatus is already present, which the
                                        // reset in getSophosAVInformation prevents within one
                                        // check.
                                        healthStateDict.Add("HealthStatus", int.Parse(healthStatusKey.GetValue("HealthStatus").ToString()));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the partial dictionary is still
                // returned.
                log4.Debug("getInfectionInfoFromRegistry err: " + e.Message);
            }

            return dataDict;
        }
        #endregion

        /// <summary>
        /// Unlike the other readers, this method has no try/catch, so registry access exceptions
        /// reach the caller; execute in the agent and getSophosAVInformation both catch them.
        /// </summary>
        public bool isInstalled()
        {
            string subkeyPath = string.Empty;
            int x64 = 64;
            bool isInstalled = false;

            if (OSTools.getArchitecture() == x64)
            {
                subkeyPath = @"SOFTWARE\Wow6432Node\Sophos";
            }
            else
            {
                subkeyPath = @"SOFTWARE\Sophos";
            }

            log4.Debug("os is " + OSTools.getArchitecture().ToString());

            // OpenSubKey returns null when the key does not exist, which is the not-installed
            // case.
            using (RegistryKey hive = Registry.LocalMachine.OpenSubKey(subkeyPath))
            {
                if (hive != null)
                {
                    isInstalled = true;
                }
            }
            return isInstalled;
        }

        /// <summary>
        /// registryKey selects a section: "product", "update" or "application"; any other string
        /// returns an empty dictionary. The three checks are independent ifs, and the comparison is
        /// case-sensitive.
        /// </summary>
        private Dictionary<string, string> getInformationFromRegistry(string registryKey)
        {
            string subkeyPath = string.Empty;
            Dictionary<string, string> dataDict = new Dictionary<string, string>();

            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    subkeyPath = @"SOFTWARE\Wow6432Node\Sophos";
                }
                else
                {
                    subkeyPath = @"SOFTWARE\Sophos";
                }

                log4.Debug("os is " + OSTools.getArchitecture().ToString());

                //Get the values we need
                using (RegistryKey hive = Registry.LocalMachine.OpenSubKey(subkeyPath))
                {
                    if (hive != null)
                    {
                        // Reads AutoUpdate values ProductVersion, Platform, Installation Path and
                        // LastStatusMessage in that order; a missing value stops the reads at that
                        // point.
                        if (registryKey.Equals("product"))
                        {
                            using (RegistryKey key = hive.OpenSubKey("AutoUpdate"))
                            {
                                if (key != null)
                                {
                                    dataDict.Add("ProductVersion", key.GetValue("ProductVersion").ToString());
                                    dataDict.Add("Platform", key.GetValue("Platform").ToString());
                                    dataDict.Add("Installation Path", key.GetValue("Installation Path").ToString());
                                    dataDict.Add("LastStatusMessage", key.GetValue("LastStatusMessage").ToString());
                                }
                                else
                                {

                                    using (RegistryKey key2 = hive.OpenSubKey("AutoUpdate"))
                                    {
                                        if (key2 != null)
                                        {
                                            dataDict.Add("ProductVersion", key.GetValue("ProductVersion").ToString());
                                            dataDict.Add("Platform", key.GetValue("Platform").ToString());
                                            dataDict.Add("Installation Path", key.GetValue("Installation Path").ToString());
                                            dataDict.Add("LastStatusMessage", key.GetValue("LastStatusMessage").ToString());
                                        }
                                    }
                                }
                            }
                        }
                        // Reads UpdateStatus\LastUpdateTime, then the optional
                        // VolatileFlags\RebootRequired flag.
                        if (registryKey.Equals("update"))
                        {
                            using (RegistryKey key = hive.OpenSubKey("AutoUpdate\\UpdateStatus"))
                            {
                                if (key != null)
                                {
                                    dataDict.Add("LastUpdateTime", key.GetValue("LastUpdateTime").ToString());
                                    using (RegistryKey rebootFlagKey = key.OpenSubKey("VolatileFlags"))
                                    {
                                        if (rebootFlagKey != null)
                                        {
                                            dataDict.Add("RebootRequired", rebootFlagKey.GetValue("RebootRequired").ToString());

                                        }
                                    }
                                }
                            }
                        }
                        // Reads MarketingVersion and SupportVersion from SAVService\Application;
                        // getSophosAVInformation uses both keys once Count is non-zero.
                        if (registryKey.Equals("application"))
                        {
                            using (RegistryKey key = hive.OpenSubKey("SAVService\\Application"))
                            {
                                if (key != null)
                                {
                                    dataDict.Add("MarketingVersion", key.GetValue("MarketingVersion").ToString());
                                    dataDict.Add("SupportVersion", key.GetValue("SupportVersion").ToString());
                                }
                            }
                        }
                    }
                    else
                    {
                        log4.Debug("Sophos registry key is null");
                    }
                }
            }
            catch(Exception e)
            {
                // Errors are logged at Debug only, so callers detect failure through an empty or
                // partly filled dictionary.
                log4.Debug(e.Message, e);          
            }

            return dataDict;
        }
    }
}
