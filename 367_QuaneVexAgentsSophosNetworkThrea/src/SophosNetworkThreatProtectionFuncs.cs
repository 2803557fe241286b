/*
 * Reads the product's Windows registry keys under HKLM to build a status report, covering product
 * details, update age, pending reboot, health status and infection counts.
 * getSophosThreatInformation drives the run: it checks installation, calls the two registry
 * readers, and writes each section both as text lines and as ResultValue entries.
 * getInfectionInfoFromRegistry also fills the shared healthStateDict as a side effect, so it must
 * run before that dictionary is read. The readers swallow their own exceptions and return partial
 * or empty dictionaries, which the caller handles by checking counts.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVex.Agents.SophosNetworkThreatProtectionAgent
{
    class SophosNetworkThreatProtectionFuncs
    {
        /// <summary>
        /// The logger is named after the agent type, so messages from both classes go to the same
        /// logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosNetworkThreatProtectionAgent));

        /// <summary>
        /// Written only by getInfectionInfoFromRegistry and read afterwards in
        /// getSophosThreatInformation. Because of this shared state, that call order matters.
        /// </summary>
        Dictionary<string, int> healthStateDict = new Dictionary<string, int>();

        /// <summary>
        /// Main function to get Sophos Threat information
        /// </summary>
        /// <param name="maxDays">When was the last update?</param>
        /// <returns></returns>
        public Result getSophosThreatInformation(double maxDays, Result result)
        {
            // Collects the human-readable report, which is assigned to result.Message at the end
            // on every path, including after exceptions.
            System.Text.StringBuilder senderMessage = new System.Text.StringBuilder();
            // Replaced on each run so an earlier HealthStatus does not linger. It also keeps the
            // later Add from hitting a duplicate key, which would throw inside the reader's silent
            // catch.
            healthStateDict = new Dictionary<string, int>();

            try
            {
                //Checks if sophos is installed
                if (isInstalled() == false)
                {
                    // When the root key is absent, no other section is read. The report holds only
                    // this line and the state is FAILURE.
                    senderMessage.AppendLine("The product is not installed!");
                    result.State = ResultState.FAILURE;
                    result.addValue("notInstalledErr", new ResultValue(ResultState.FAILURE));
                }
                else
                {
                    senderMessage.AppendLine();
                    senderMessage.AppendLine("Sophos Network Threat Protection");
                    senderMessage.AppendLine("------------------------------------");
                    senderMessage.AppendLine();

                    //Get product information from registry
                    Dictionary<string, string> productInfoDict = getInformationFromRegistry("product");
                    // An incomplete dictionary means the key or a value was missing, so the product
                    // section is skipped silently rather than failing.
                    if (productInfoDict.Count == 4)
                    {
                        // The section containers are created with NONE. Pass or fail is carried by
                        // named sub-values such as "updateState", or by result.State.
                        ResultValue productInfoValue = new ResultValue(ResultState.NONE);
                        productInfoValue.addValue("platform", productInfoDict["Platform"]);
                        productInfoValue.addValue("productVersion", productInfoDict["ProductVersion"]);
                        productInfoValue.addValue("lastStatusMessage", productInfoDict["LastStatusMessage"]);

                        senderMessage.AppendLine("--Product Version: " + productInfoDict["ProductVersion"]);
                        senderMessage.AppendLine("--Platform: " + productInfoDict["Platform"]);
                        senderMessage.AppendLine("--Last status message: " + productInfoDict["LastStatusMessage"]);

                        // The installation path is only logged at debug level and is not added to
                        // the result.
                        log4.Debug("--Installation path: " + productInfoDict["Installation Path"]);
                        result.addValue("productInfo", productInfoValue);
                    }

                    senderMessage.AppendLine();
                    senderMessage.AppendLine("Update Status");
                    senderMessage.AppendLine("------------------------------------");
                    senderMessage.AppendLine();

                    Dictionary<string, string> updateInfoDict = new Dictionary<string, string>();
                    try
                    {
                        //Get last update time and calculate
                        updateInfoDict = getInformationFromRegistry("update");
                        // An empty dictionary means the UpdateStatus key was missing or
                        // unreadable. In that case the update section stays silent and the state
                        // is unchanged.
                        if (updateInfoDict.Count != 0)
                        {
                            ResultValue updateInfoValue = new ResultValue(ResultState.NONE);

                            // long.Parse throws if the stored value is not an integer, which sends
                            // control to the catch below with "updateInfoErr".
                            DateTime lastUpdateDate = DateTools.UnixTimeStampToDateTime(long.Parse(updateInfoDict["LastUpdateTime"]));
                            // A missing VolatileFlags key leaves "RebootRequired" out, which is
                            // treated as no pending reboot.
                            int rebootIsRequired = updateInfoDict.ContainsKey("RebootRequired") ? int.Parse(updateInfoDict["RebootRequired"]) : 0;

                            // For example, with maxDays 3, a last update 4.5 days ago gives 4.5 >
                            // 3 and fails. One exactly 3 days ago passes, because the comparison
                            // is strict.
                            if ((System.DateTime.Now - lastUpdateDate).TotalDays > maxDays)
                            {
                                // result.State is only ever set to FAILURE in this method and
                                // never back to OK. Any failing section therefore makes the whole
                                // run fail, while passing sections leave the state as the caller
                                // set it.
                                result.State = ResultState.FAILURE;
                                senderMessage.AppendLine("--" + ResultState.FAILURE.ToString() +
                                    ": the last update on " + lastUpdateDate.ToString() + " is older than " + maxDays.ToString() + " days.");

                                updateInfoValue.addValue("lastUpdateTime", lastUpdateDate);
                                updateInfoValue.addValue("updateState", ResultState.FAILURE);
                                updateInfoValue.addValue("maxDays", maxDays);
                            }
                            else
                            {
                                senderMessage.AppendLine("--" + ResultState.OK.ToString() + ": Sophos Network Threat Protection is up tp date!");
                                updateInfoValue.addValue("lastUpdateTime", lastUpdateDate);
                                updateInfoValue.addValue("updateState", ResultState.OK);
                            }

                            // Any nonzero value counts as a pending reboot. When the flag is
                            // absent, the 0 default above lands here.
                            if (rebootIsRequired != 0)
                            {
                                result.State = ResultState.FAILURE;
                                senderMessage.AppendLine("--" + ResultState.FAILURE.ToString() + ": Reboot required!");
                                updateInfoValue.addValue("rebootState", ResultState.FAILURE);
                                updateInfoValue.addValue("rebootStateStr", "reboot required");
                            }
                            else
                            {
                                senderMessage.AppendLine("--" + ResultState.OK.ToString() + ": no reboot required");
                                updateInfoValue.addValue("rebootState", ResultState.OK);
                                updateInfoValue.addValue("rebootStateStr", "no reboot");
                            }

                            // Added only when parsing succeeded; an exception before this point
                            // leaves no "updateInfo" value.
                            result.addValue("updateInfo", updateInfoValue);
                        }
                    }
                    catch (Exception e)
                    {
                        // Logged only at debug level. The failure shows in the report text and the
                        // "updateInfoErr" value.
                        log4.Debug("UpdateInfo error: ", e);
                        senderMessage.AppendLine("Could not retrieve information about the last update time.");
                        result.State = ResultState.FAILURE;
                        result.addValue("updateInfoErr", new ResultValue(ResultState.FAILURE));
                    }

                    senderMessage.AppendLine();
                    senderMessage.AppendLine("Infections");
                    senderMessage.AppendLine("------------------------------------");
                    senderMessage.AppendLine();
                    //Get evaluted threats
                    Dictionary<string, int> infectionInfoDict = getInfectionInfoFromRegistry();
                    // The reader can return a partial dictionary when a later registry value fails
                    // to parse. In that case only the categories read before the failure are
                    // judged here.
                    if (infectionInfoDict.Count != 0)
                    {
                        ResultValue infectionInfoValue = new ResultValue(ResultState.NONE);

                        //Checks the health state of sophos
                        if (!healthStateDict.ContainsKey("HealthStatus"))
                        {
                            // A missing health status is only noted in the text and does not
                            // change the state.
                            senderMessage.AppendLine("--Health status could not be read.");
                        }
                        else if (healthStateDict["HealthStatus"] != 1)
                        {
                            //HealthStatus = 1 --> NO error, NoInfections
                            result.State = ResultState.FAILURE;
                            // Any value other than 1 fails, for example 0 or 3.
                            senderMessage.AppendLine("--" + ResultState.FAILURE.ToString() + ": Health status is Error!");
                            infectionInfoValue.addValue("healthState", ResultState.FAILURE);
                        }
                        else
                        {
                            senderMessage.AppendLine("--" + ResultState.OK.ToString() + ": Health status is OK");
                            infectionInfoValue.addValue("healthState", ResultState.OK);
                        }

                        //Checks if there are infections 
                        if (infectionInfoDict.Select(i => i.Value).Where(d => d != 0).ToList().Count != 0)
                        {
                            //Some categories are not 0 --> infections present
                            result.State = ResultState.FAILURE;
                            // For example, with MalwareDetec at 2 and the rest at 0, the run fails
                            // and all categories are listed, each with its own pass or fail line.
                            senderMessage.AppendLine("--" + ResultState.FAILURE.ToString() + ": Infections found!");
                            infectionInfoValue.addValue("infectState", ResultState.FAILURE);
                            foreach (KeyValuePair<string, int> entry in infectionInfoDict)
                            {
                                // Each category gets its own inner value holding the count and a
                                // "<key>State" entry, for example "PUADetec" and "PUADetecState".
                                ResultValue innerValue = new ResultValue(ResultState.NONE);
                                innerValue.addValue(entry.Key, entry.Value);

                                string valueString = entry.Key + "State";

                                if (entry.Value != 0)
                                {
                                    innerValue.addValue(valueString, ResultState.FAILURE);
                                    senderMessage.AppendLine("----" + ResultState.FAILURE.ToString() + ": " + entry.Key + ": " + entry.Value.ToString());
                                }
                                else
                                {
                                    innerValue.addValue(valueString, ResultState.OK);
                                    senderMessage.AppendLine("----" + ResultState.OK.ToString() + ": " + entry.Key + ": " + entry.Value.ToString());
                                }
                                // Every category is added under the same name, "infections", once
                                // per loop pass.
                                infectionInfoValue.addValue("infections", innerValue);
                            }
                        }
                        else
                        {
                            // When every count is zero, only this summary line is written and no
                            // per-category values are added.
                            senderMessage.AppendLine("--" + ResultState.OK.ToString() + ": No infections found");
                            infectionInfoValue.addValue("infectState", ResultState.OK);
                        }
                        result.addValue("infectedInfo", infectionInfoValue);
                    }

                }
            }
            catch (Exception e)
            {
                // This catches errors outside the update section, such as a registry failure in
                // isInstalled or a failure in the product section. Any text written before the
                // error is kept in the message.
                log4.Debug("Sophos Network Threat Protection init", e);
                senderMessage.AppendLine("An unknown error has occured in during the initialisation of our Sophos Network Threat Protection check!");
                result.State = ResultState.FAILURE;
                result.addValue("unknownInitErr", new ResultValue(ResultState.FAILURE));
            }

            // The message is set here rather than in each branch, so every path, including the
            // exception paths, returns the collected text.
            result.Message = senderMessage.ToString();
            return result;
        }

        /// <summary>
        /// Retrieve general infection informaiton from registry based on sophos webpage
        /// https://community.sophos.com/kb/en-us/120859
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, int> getInfectionInfoFromRegistry()
        {
            // Maps short category names to detection counts read from the
            // SAVService\Status\Infected key.
            Dictionary<string, int> infectionInfoDict = new Dictionary<string, int>();
            string rootKey = string.Empty;

            try
            {
                //Retrieve root key
                if (OSTools.getArchitecture() == 64)
                {
                    // On a 64-bit OS the product's keys are read from the Wow6432Node branch,
                    // which is where 32-bit software's HKLM\SOFTWARE entries are kept.
                    rootKey = "SOFTWARE\\Wow6432Node\\Sophos";
                }
                else
                {
                    rootKey = "SOFTWARE\\Sophos";
                }

                // Logs the detected OS architecture at debug level.
                log4.Debug("os is " + OSTools.getArchitecture().ToString());

                //Get infection informations from registry
                using (RegistryKey sophosKey = Registry.LocalMachine.OpenSubKey(rootKey))
                {
                    if (sophosKey != null)
                    {
                        using (RegistryKey sophosInfectedKey = sophosKey.OpenSubKey("SAVService\\Status\\Infected"))
                        {
                            if (sophosInfectedKey != null)
                            {
                                // RegistryKey.GetValue returns null for a missing value, so
                                // ToString throws. The empty catch then returns whatever
                                // categories were added before that point.
                                infectionInfoDict.Add("CtrlAppDetec",
                                                        int.Parse(sophosInfectedKey.GetValue("ControlledAppDetected").ToString()));
                                infectionInfoDict.Add("MalwareDetec",
                                                        int.Parse(sophosInfectedKey.GetValue("MalwareDetected").ToString()));
                                infectionInfoDict.Add("PUADetec",
                                                        int.Parse(sophosInfectedKey.GetValue("PUADetected").ToString()));
                                infectionInfoDict.Add("SuspBehavDetec",
                                                        int.Parse(sophosInfectedKey.GetValue("SuspiciousBehaviorDetected").ToString()));
                                infectionInfoDict.Add("SuspFileDetec",
                                                        int.Parse(sophosInfectedKey.GetValue("SuspiciousFileDetected").ToString()));

                                // The health status is read from the HealthNotification subkey of
                                // the Infected key. It is stored in the shared field rather than
                                // in the returned dictionary.
                                using (RegistryKey healthStateKey = sophosInfectedKey.OpenSubKey("HealthNotification"))
                                {
                                    if (healthStateKey != null)
                                    {
                                        // Reached only after all five counts were parsed. A
                                        // failure here still leaves the full infection dictionary
                                        // intact.
                                        healthStateDict.Add("HealthStatus",
                                                        int.Parse(healthStateKey.GetValue("HealthStatus").ToString()));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            { }


            // Returns an empty dictionary when the root or Infected key is missing.
            return infectionInfoDict;
        }

        /// <summary>
        /// Checks if the product is installed
        /// </summary>
        /// <returns></returns>
        public bool isInstalled()
        {
            // This method does not catch its own exceptions. A registry access error propagates to
            // the callers, which catch it.
            string rootKey = string.Empty;
            int arc64 = 64;
            bool installed = false;

            // Get registry key and depending on the archetiecture of the os set the root key
            if (OSTools.getArchitecture() == arc64)
            {
                rootKey = "SOFTWARE\\Wow6432Node\\Sophos";
            }
            else
            {
                rootKey = "SOFTWARE\\Sophos";
            }

            log4.Debug("os is " + OSTools.getArchitecture().ToString());

            //if the root is not null the product is installed
            using (RegistryKey sophosKey = Registry.LocalMachine.OpenSubKey(rootKey))
            {
                if (sophosKey != null)
                {
                    // Installation is judged only by whether the root key exists; no value inside
                    // it is checked.
                    installed = true;
                }
            }

            // Returns false when the root key for the detected architecture is absent.
            return installed;
        }


        /// <summary>
        /// Retrieves information based on registry string from specific registry information 
        /// </summary>
        /// <param name="registryKey">Where should the information be retrieved?</param>
        /// <returns>The dictinoary wiuth valueName as key and value as value</returns>
        public Dictionary<string, string> getInformationFromRegistry(string registryKey)
        {
            // Accepts "product" or "update". Any other argument returns an empty dictionary.
            string rootKey = string.Empty;
            // Each entry maps a registry value name to its text form.
            Dictionary<string, string> results = new Dictionary<string, string>();

            try
            {
                // Get registry root key and depending on the archetiecture of the os
                if (OSTools.getArchitecture() == 64)
                {
                    rootKey = "SOFTWARE\\Wow6432Node\\Sophos";
                }
                else
                {
                    rootKey = "SOFTWARE\\Sophos";
                }

                log4.Debug("os is " + OSTools.getArchitecture().ToString());

                //Retrieves the root key
                using (RegistryKey sophosKey = Registry.LocalMachine.OpenSubKey(rootKey))
                {
                    if (sophosKey != null)
                    {
                        if (registryKey.Equals("product"))
                        {
                            //Get infomration about the product from this registry
                            using (RegistryKey autoUpdate = sophosKey.OpenSubKey("AutoUpdate"))
                            {
                                if (autoUpdate != null)
                                {
                                    // If any of the four values is missing, ToString on null
                                    // throws and the catch below returns a partial dictionary. The
                                    // caller only uses the product section when all four entries
                                    // are present.
                                    results.Add("ProductVersion", autoUpdate.GetValue("ProductVersion").ToString());
                                    results.Add("Platform", autoUpdate.GetValue("Platform").ToString());
                                    results.Add("Installation Path", autoUpdate.GetValue("Installation Path").ToString());
                                    results.Add("LastStatusMessage", autoUpdate.GetValue("LastStatusMessage").ToString());
                                }
                                else
                                {
                                    using (RegistryKey autoUpdate_x64 = sophosKey.OpenSubKey("AutoUpdate"))
                                    {
                                        if (autoUpdate_x64 != null)
                                        {
                                            results.Add("ProductVersion", autoUpdate.GetValue("ProductVersion").ToString());
                                            results.Add("Platform", autoUpdate.GetValue("Platform").ToString());
                                            results.Add("Installation Path", autoUpdate.GetValue("Installation Path").ToString());
                                            results.Add("LastStatusMessage", autoUpdate.GetValue("LastStatusMessage").ToString());
                                        }
                                    }
                                }
                            }
                        }
                        else if (registryKey.Equals("update"))
                        {
                            //Get infomration about the product from this registry
                            using (RegistryKey autoUpdateStatus = sophosKey.OpenSubKey("AutoUpdate\\UpdateStatus"))
                            {
                                // When UpdateStatus is missing, the dictionary stays empty and the
                                // caller skips the update section.
                                if (autoUpdateStatus != null)
                                {
                                    // RebootRequired is added only when VolatileFlags exists, so
                                    // callers check for it before use.
                                    results.Add("LastUpdateTime", autoUpdateStatus.GetValue("LastUpdateTime").ToString());

                                    using (RegistryKey volatileFlags = autoUpdateStatus.OpenSubKey("VolatileFlags"))
                                    {
                                        if (volatileFlags != null)
                                        {
                                            // If VolatileFlags exists but lacks this value, the
                                            // throw leaves only "LastUpdateTime". The caller then
                                            // treats that case as no reboot required.
                                            results.Add("RebootRequired", volatileFlags.GetValue("RebootRequired").ToString());
                                        }
                                    }
                                }
                            }
                        }


                    }
                    else
                    {
                        // Logged only at debug level; the empty dictionary signals the caller.
                        log4.Debug("Sophos registry key is null");
                    }
                }
            }
            catch (Exception e)
            {
                // All exceptions are swallowed here, so callers see only an incomplete or empty
                // dictionary.
                log4.Debug(e.Message, e);
            }

            // Entries added before any exception are still returned.
            return results;
        }

    }
}
