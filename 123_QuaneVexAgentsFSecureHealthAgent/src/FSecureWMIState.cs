/*
 * Reads antivirus definition ages, firewall settings, DeepGuard and real-time scanning flags, and
 * license status from the F-Secure WMI namespace, and exposes them as public fields. The
 * constructor calls the receive methods in a fixed order. Each receive method passes a mode string
 * to getWMIValues, which runs the WMI queries and returns a keyed dictionary. The receive method
 * then casts those entries into its fields. Failures while reading updates or scanner states
 * escape the constructor, while firewall and license failures are caught there.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace QuaneVex.Agents.FSecureHealthAgent
{
    /// <summary>
    /// Every public field keeps its initial value (false, empty, -1 or DateTime.MinValue) until the
    /// matching receive method overwrites it, so an initial value means the data was not read.
    /// </summary>
    public class FSecureWMIState
    {
        #region Members

        //the fsecure wmi name space
        private const string fsecureWMINameSpace = "Root\\FSECURE";

        public bool hasDate = false;
        /// <summary>
        /// Only ever set to true in this class, so once set it stays true even if receiveUpdate is
        /// called again.
        /// </summary>
        public bool outdated = false;
        public bool hasAvDefDate = false;
        public bool hasAvDate = false;
        public bool avDefDateStateError = false;
        public bool avDateStateError = false;

        public TimeSpan localOutdatedDef;
        public DateTime lastUpdateDef;
        /// <summary>
        /// Whole days of the definition age; -1 means no AvDefinition time was read.
        /// </summary>
        public int outdatedSinceDef = -1;

        public TimeSpan localOutdatedAV;
        public DateTime lastUpdateAV;
        public int outdatedSinceAV = -1;

        public bool firewallState = false;
        public string firewalSecLevel = string.Empty;
        public string firewallVersion = string.Empty;

        public bool deepGuardEnabled = false;
        public bool rtScanEnabled = false;

        /// <summary>
        /// These hold the raw dictionary from the most recent getWMIValues call for each mode.
        /// </summary>
        private Dictionary<string, object> updateData;
        private Dictionary<string, object> firewallData;
        private Dictionary<string, object> scannerData;
        private Dictionary<string, object> licenseData;

        public DateTime licenseExpiration = DateTime.MinValue;
        /// <summary>
        /// Stays -1, with licenseName empty and licenseExpiration at MinValue, when no
        /// LicenseStatus row was returned or the read failed.
        /// </summary>
        public int licenseDaysTillExpiration = -1;
        public string licenseName = string.Empty;

        /// <summary>
        /// The logger is named after FSecureHealthAgent rather than this class, so its messages
        /// appear under that category.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(FSecureHealthAgent));
        #endregion

        public FSecureWMIState(bool checkFirewall)
        {
            receiveUpdate();
            
            // The firewall is read only on request; any exception is logged at debug level and
            // leaves the firewall fields at their initial values.
            if (checkFirewall == true)
            {
                try {
                    receiveFirewall();
                } catch {
                    log4.Debug("There is no firewall enabled. Just saying."); 
                }
            }
            // Not wrapped in a try block, so a WMI error or a missing AntiVirus row
            // (KeyNotFoundException in receiveScannerStates) aborts construction.
            receiveScannerStates();
            try {
                // License problems are ignored completely, including a KeyNotFoundException from a
                // partly filled dictionary.
                receiveLicenseData();
            } catch (Exception ) {
            }
    }

        public void receiveUpdate()
        {
            updateData = getWMIValues("update");
            // Five days; an age greater than this counts as outdated, so exactly 5 days does not.
            TimeSpan maxAge = new TimeSpan(5, 0, 0, 0);

            // This first pass only raises the shared outdated flag; the per-source fields are
            // filled in the second pass below.
            if (updateData.ContainsKey("updAvDefDate"))
            {
                try
                {
                    if ((TimeSpan)updateData["updAvDefOutdated"] > maxAge)
                    {
                        outdated = true;
                    }
                }
                catch (Exception)
                {
                    log4.Debug("Could not find updAvDefOutdated in updAvDefDate");
                }
            }
            if (updateData.ContainsKey("updAvDate"))
            {
                try
                {
                    // The AntiVirus age entry is checked here, matching the updAvDate key that
                    // this block is entered on.
                    if ((TimeSpan)updateData["updAvOutdated"] > maxAge)
                    {
                        outdated = true;
                    }
                }
                catch (Exception)
                {
                    log4.Debug("Could not find updAvOutdated in updAvDate");
                }
            }


            // getWMIValues adds the date and age keys as a pair, so when the date key is present
            // the age cast here finds its entry.
            if (updateData.ContainsKey("updAvDefDate"))
            {
                hasAvDefDate = true;
                if ((TimeSpan)updateData["updAvDefOutdated"] > maxAge)
                    avDefDateStateError = true;
                else
                    avDefDateStateError = false;


                hasDate = true;
                localOutdatedDef = (TimeSpan)updateData["updAvDefOutdated"];
                lastUpdateDef = (DateTime)updateData["updAvDefDate"];
                // Days truncates, so an age of 5 days 20 hours gives 5 here even though it exceeds
                // maxAge and sets avDefDateStateError.
                outdatedSinceDef = localOutdatedDef.Days;
            }
            if (updateData.ContainsKey("updAvDate"))
            {
                hasAvDate = true;
                if ((TimeSpan)updateData["updAvOutdated"] > maxAge)
                    avDateStateError = true;
                else
                    avDateStateError = false;

                hasDate = true;
                localOutdatedAV = (TimeSpan)updateData["updAvOutdated"];
                lastUpdateAV = (DateTime)updateData["updAvDate"];
                outdatedSinceAV = localOutdatedAV.Days;
            }
        }

        public void receiveFirewall()
        {
            firewallData = getWMIValues("firewall");
            // On success the firewall dictionary always holds all three keys, so these casts
            // cannot miss.
            string enabled = (string)firewallData["enabled"];
            this.firewalSecLevel = (string)firewallData["secLevel"];
            this.firewallVersion = (string)firewallData["fwversion"];

            // Preset to true, then replaced by the parsed value; it ends up true only if Enabled
            // parses as "True".
            this.firewallState = true;

            try
            {
                // When WMI returned no Firewall row, enabled is still "-SE-Unknown", which
                // Boolean.Parse rejects, so the state falls to false with an error log.
                this.firewallState = Boolean.Parse(enabled);
            }
            catch (Exception)
            {
                firewallState = false;
                log4.Error("Could not read firewallstate: " + enabled + ", set on false");
            }
        }

        public void receiveScannerStates()
        {
            this.scannerData = getWMIValues("scan");
            // The scan dictionary is empty when the AntiVirus query returns no rows, and these
            // lookups then throw.
            deepGuardEnabled = (bool)scannerData["deepGuardEnabled"];
            rtScanEnabled = (bool)scannerData["rtsEnabled"];
        }

        public void receiveLicenseData()
        {
            this.licenseData = getWMIValues("license");

            // The dictionary is empty when the query returned no rows or failed before the first
            // Add.
            if(licenseData.Count > 0)
            {
                licenseName = licenseData["Name"].ToString();
                licenseDaysTillExpiration = (int)licenseData["DaysTillEnd"];
                licenseExpiration = (DateTime)licenseData["ExpirationDate"];
            }
        }

        /// <summary>
        /// Reads all kinds of states from the WMI interface of FSecure
        /// </summary>
        /// <param name="mode">The desired data</param>
        public Dictionary<string, object> getWMIValues(string mode)
        {
            // One searcher variable is reused by every branch; the finally blocks dispose
            // whichever searcher it holds last, and the empty catch absorbs a null searcher.
            ManagementObjectSearcher searcher = null;  
            

            // read avupdate data from FSecure WMI
            if (mode.Equals("update")) {

                Dictionary<string, object> data = new Dictionary<string, object>();

                try
                {
                    String definitionTime1 = string.Empty;
                    String definitionTime2 = string.Empty;

                    TimeSpan diffTime1 = TimeSpan.Zero;
                    TimeSpan diffTime2 = TimeSpan.Zero;

                    DateTime dtTime1 = DateTime.MinValue;
                    DateTime dtTime2 = DateTime.MinValue;

                    try {
                        searcher = new ManagementObjectSearcher(fsecureWMINameSpace,
                        "SELECT * FROM AvDefinition");
                        // If several rows are returned, only the last row's time is kept.
                        foreach (ManagementObject queryObj in searcher.Get()) {
                            definitionTime1 = queryObj["UpdateTime"].ToString();
                            dtTime1 = ManagementDateTimeConverter.ToDateTime(definitionTime1);
                            
                        }
                    } catch (Exception ex) {
                        log4.Debug("EX: Could not read UpdateTime (AvDefinition): " + ex.Message);
                        dtTime1 = DateTime.MinValue;
                    }

                    // MinValue marks "not read", so the date and age keys are added only for a
                    // parsed time.
                    if (!dtTime1.Equals(DateTime.MinValue))
                    {
                        // The age is measured against local time; for example, an update time four
                        // days ago gives an age of about 4 days.
                        diffTime1 = DateTime.Now.Subtract(dtTime1);
                        data.Add("updAvDefDate", dtTime1);
                        data.Add("updAvDefOutdated", diffTime1);
                    }
                   
                    // The AntiVirus query is independent of the first one, so either date pair can
                    // be present without the other.
                    try {
                        searcher = new ManagementObjectSearcher(fsecureWMINameSpace,
                        "SELECT * FROM AntiVirus");
                        foreach (ManagementObject queryObj in searcher.Get()) {
                            definitionTime2 = queryObj["AvDefinitionsUpdateTime"].ToString();
                            dtTime2 = ManagementDateTimeConverter.ToDateTime(definitionTime2);
                        }
                    } catch (Exception ex) {
                        log4.Debug("EX: Could not read AvDefinitionsUpdateTime (AntiVirus): " + ex.Message);
                        dtTime2 = DateTime.MinValue;
                    }

                    if (!dtTime2.Equals(DateTime.MinValue))
                    {
                        diffTime2 = DateTime.Now.Subtract(dtTime2);
                        data.Add("updAvDate", dtTime2);
                        data.Add("updAvOutdated", diffTime2);
                    }

                    log4.Debug("UpdateState: " + string.Format("Update Time 1: {0}, Outdated: {1}, Update Time 2: {2}, Outdated: {3},", definitionTime1, diffTime1, definitionTime2, diffTime2));
                }
                catch (Exception ex) {
                    log4.Error("Error while resolving update states! ");
                    throw ex;
                }
                finally {
                    try {
                        searcher.Dispose();
                        searcher = null;
                    } catch { }
                }

                return data;
            }

            if (mode.Equals("firewall"))
            {
                Dictionary<string, object> data = new Dictionary<string, object>();

                try
                {
                    // This placeholder survives only when the Firewall query returns no rows.
                    string Enabled = "-SE-Unknown";
                    string SecurityLevel = string.Empty;
                    string Version = string.Empty;

                    // Unlike the update branch, a failure here goes straight to the outer catch
                    // and is rethrown.
                    searcher = new ManagementObjectSearcher(fsecureWMINameSpace, "SELECT * FROM Firewall");
                    foreach (ManagementObject queryObj in searcher.Get())
                    {

                        Enabled = queryObj["Enabled"].ToString();

                        SecurityLevel = queryObj["SecurityLevel"].ToString();

                        Version = queryObj["Version"].ToString();
                    }

                    log4.Debug("Firewallstate: " + string.Format("Enabled: {0}, Securitylevel: {1}, Version: {2}", Enabled, SecurityLevel, Version));
                    data.Add("enabled", Enabled);
                    data.Add("secLevel", SecurityLevel);
                    data.Add("fwversion", Version);
                }

                catch (Exception ex)
                {
                    log4.Error("Error while resolving firewall states! ", ex);
                    throw ex;
                }
                finally
                {
                    try
                    {
                        searcher.Dispose();
                        searcher = null;
                    }
                    catch { }
                }

                return data;

            }


            if (mode.Equals("scan"))
            {
                Dictionary<string, object> data = new Dictionary<string, object>();

                try
                {
                    // DeepGuard and RealTimeScanning are embedded objects, and the flags are read
                    // from their Enabled properties.
                    searcher = new ManagementObjectSearcher(fsecureWMINameSpace, "SELECT DeepGuard,RealTimeScanning FROM AntiVirus");
                    string deepGuardEnabled = string.Empty;
                    string rtsEnabled = string.Empty;

                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        deepGuardEnabled = ((ManagementBaseObject)queryObj["DeepGuard"])["Enabled"].ToString();
                        // Dictionary.Add throws on a duplicate key, so a second AntiVirus row ends
                        // in the rethrow below.
                        data.Add("deepGuardEnabled", Boolean.Parse(deepGuardEnabled));

                        rtsEnabled = ((ManagementBaseObject)queryObj["RealTimeScanning"])["Enabled"].ToString(); ;
                        data.Add("rtsEnabled", Boolean.Parse(rtsEnabled));
                    }

                    log4.Debug("ScannerState: " + string.Format("Deepguard Enabled: {0}, RealtimeScan Enabled: {1}", deepGuardEnabled, rtsEnabled));

                }
                catch (Exception ex)
                {
                    log4.Error("Error while resolving scanner states! ");
                    throw ex;
                }
                finally
                {
                    try
                    {
                        searcher.Dispose();
                        searcher = null;
                    }
                    catch { }
                }

                return data;

            }
            if (mode.Equals("license")) {
                Dictionary<string, object> data = new Dictionary<string, object>();

                try {
                    // The using block disposes the searcher here instead of in a finally block.
                    using (searcher = new ManagementObjectSearcher(fsecureWMINameSpace, "SELECT * FROM LicenseStatus")) {
                        foreach (ManagementObject queryobj in searcher.Get()) {
                            // If parsing fails partway through a row, the keys added so far remain
                            // and the partial dictionary is still returned.
                            data.Add("DaysTillEnd",int.Parse(queryobj["DaysTillEndDate"].ToString()));
                            data.Add("ExpirationDate",ManagementDateTimeConverter.ToDateTime(queryobj["EndDate"].ToString()));
                            data.Add("Name",queryobj["SubscriptionName"].ToString());
                        }
                    }
                } catch (Exception) {
                    log4.Error("Error while resolving license data");
                }

                return data;
            }

            // Any mode other than update, firewall, scan or license reaches this line; the
            // comparison is case-sensitive.
            throw new Exception("Mode " + mode + " not supported!");
        }

    }
}
