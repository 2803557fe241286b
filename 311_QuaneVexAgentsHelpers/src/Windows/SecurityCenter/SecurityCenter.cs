using System;
using System.Management;
using System.Collections.Generic;
using System.Diagnostics;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agent.Common.WMI;

namespace QuaneVex.Agents.Helpers.Windows.SecurityCenter
{

    /// <summary>
    /// Lazily created singleton holding the antivirus and firewall products reported by the Windows
    /// Security Center through WMI.
    /// </summary>
    public class SecurityCenter
    {
        /// <summary>
        /// Static lock shared by all loads, so a Refresh cannot run while another load is clearing
        /// and refilling the lists.
        /// </summary>
        private static object _lockDummy = new object();
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SecurityCenter));

        private List<AntivirusObject> avs = new List<AntivirusObject>();
        private List<FirewallObject> fws = new List<FirewallObject>();

        private SecurityCenter(SecurityCenterVersion scVers)
        {
            loadSecurityCenterData(scVers);
        }

        /// <summary>
        /// Nested class so the instance, and its WMI queries, are only created on first access to
        /// Instance.
        /// </summary>
        private class Nested
        {
            internal static readonly SecurityCenter instance =
                    new SecurityCenter(getSecurityCenterVersion());
        }

        public static SecurityCenter Instance
        {
            get { return Nested.instance; }
        }

        /// <summary>
        /// Callers reading this list are not covered by the load lock and may see it while it is
        /// being cleared and refilled.
        /// </summary>
        public List<AntivirusObject> AVProducts
        {
            get { return avs; }
            set { avs = value; }
        }

        public List<FirewallObject> FirewallProducts
        {
            get { return fws; }
            set { fws = value; }
        }

        /// <summary>
        /// Check for which SecurityCenter is available for retrieving data.
        /// </summary>
        /// <returns>The SecurityCenter version to use; NOT_FOUND if the check failed</returns>
        public static SecurityCenterVersion getSecurityCenterVersion()
        {
            try
            {
                // Older systems expose the SecurityCenter namespace; newer ones expose
                // SecurityCenter2 with a different set of properties.
                if (new OSInformation().isOldOS())
                    return SecurityCenterVersion.SECURITY_CENTER_V1;
                else
                    return SecurityCenterVersion.SECURITY_CENTER_V2;
            }
            catch (Exception) { }
            // NOT_FOUND makes every loader and availability check below skip querying and report
            // no products.
            return SecurityCenterVersion.NOT_FOUND;
        }

        public static Boolean isAVProductAvailable(SecurityCenterVersion scVers)
        {
            Boolean isAVProductAvailable = false;

            try
            {
                WMI wmi = null;
                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V1)
                {
                    wmi = new WMI("localhost", "SecurityCenter");
                }
                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V2)
                {
                    wmi = new WMI("localhost", "SecurityCenter2");
                }
                if (wmi != null)
                {
                    using (ManagementObjectCollection moc = wmi.query("select * from AntiVirusProduct"))
                    {
                        // True if at least one product is registered, whatever its state.
                        if (moc.Count >= 1)
                            isAVProductAvailable = true;
                    }
                }
            }
            catch (Exception e) { log.Error("Helpers,  isAVProductAvailable", e); }

            return isAVProductAvailable;

        }

        public static bool isFWProductAvailable(SecurityCenterVersion scVers)
        {
            bool isFWProductAvailable = false;

            try
            {
                WMI wmi = null;
                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V1)
                {
                    wmi = new WMI("localhost", "SecurityCenter");
                }
                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V2)
                {
                    wmi = new WMI("localhost", "SecurityCenter2");
                }
                if (wmi != null)
                {
                    using (ManagementObjectCollection moc = wmi.query("select * from FirewallProduct"))
                    {
                        if (moc.Count >= 1)
                            isFWProductAvailable = true;
                    }
                }
            }
            catch (Exception e) { log.Error("Helpers,  isFWProductAvailable", e); }

            return isFWProductAvailable;

        }

        public void Refresh()
        {
            // Detects the version again on each refresh rather than reusing the one from
            // construction.
            loadSecurityCenterData(getSecurityCenterVersion());
        }

        private void loadSecurityCenterData(SecurityCenterVersion scVers)
        {
            lock (_lockDummy)
            {
                // Lists are cleared first, so if a query fails the product list stays empty or
                // partial rather than stale.
                AVProducts.Clear();
                FirewallProducts.Clear();
                loadAvailableAVs(scVers);
                loadAvailableFWs(scVers);
            }
        }

        private void loadAvailableAVs(SecurityCenterVersion scVers)
        {
            try
            {
                WMI wmi = null;
                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V1)
                {
                    wmi = new WMI("localhost", "SecurityCenter");
                }
                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V2)
                {
                    wmi = new WMI("localhost", "SecurityCenter2");
                }

                if (wmi != null)
                {
                    using (ManagementObjectCollection moc = wmi.query("select * from AntiVirusProduct"))
                    {
                        // An empty result leaves the list empty rather than adding placeholder
                        // entries.
                        if (moc.Count >= 1)
                        {
                            foreach (ManagementObject mo in moc)
                            {
                                AntivirusObject cf = new AntivirusObject();
                                // A null displayName throws here and stops loading the remaining
                                // products, which are then missing from the list.
                                cf.Name = mo.GetPropertyValue("displayName").ToString();
                                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V1)
                                {
                                    // The older namespace gives the state as separate boolean
                                    // properties; Boolean.Parse throws on anything other than
                                    // "True" or "False".
                                    Boolean prodUp2Date = Boolean.Parse(mo.GetPropertyValue("productUpToDate").ToString());
                                    Boolean engineActv = Boolean.Parse(mo.GetPropertyValue("onAccessScanningEnabled").ToString());
                                    String pVersion = mo.GetPropertyValue("versionNumber").ToString();
                                    cf.ProductUpToDate = prodUp2Date;
                                    cf.ScanEngineActive = engineActv;
                                    cf.ProductVersion = pVersion;
                                }
                                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V2)
                                {
                                    // The newer namespace packs the state into one number whose
                                    // middle byte is scan engine state and low byte signature
                                    // state, as worked out in resolveCode.
                                    String productStateRaw = mo.GetPropertyValue("productState").ToString();
                                    /*
                                    http://blogs.msdn.com/b/alejacma/archive/2008/05/12/how-to-get-antivirus-information-with-wmi-vbscript.aspx
                                                               1000 (decimal)   2       7      2       7      2       7      2       7      2        0       3
                                    Sample data received: 0x 000401 0F         10110    031    11000110    0F    0001001  0F    10110    0F    01        00      11
                                    Scanning enabled     -----------------------^^------------------------------------------------------------ : 266240 = ENABLED       |      393216 = DISABLED    |  397312 = ENABLED
                                    Scanning not enabled -------------------------------------------------------------------^^---------------- : 262160 = NOT_PRESENT   |      262144 = DISABLED    |  262144 = ENABLED
                                    Scanning unknown     -----------------------------------------------------------------------------^^------ : 266256 = UNKNOWN       |      393232 = UNKNOWN     |  397328 = UNKNOWN
                                    Signature up to date -------------------------------------------------------------------------------------^: 266240 = UP_TO_DATE    |      393216 = UP_TO_DATE  |  397312 = UP_TO_DATE
                                    Signature update req -------------------------------------------------------------------------------------^: 266256 = OUT_OF_DATE   |      393232 = OUT_OF_DATE |  397328 = OUT_OF_DATE
                                    */
                                    switch (productStateRaw)
                                    {
                                        // up to date, engine active
                                        case "266240": // displayName = "Defend Entire Computer:Files,Programs,Email,Network Stop all + Remove  Scan Weekly Scan Your PC Windows Defender"; versionNumber = "4.2.5"; pathToSignedProductExe = "%ProgramFiles%\Windows Defender\MSASCui.exe"; pathToSignedReportingExe = "%ProgramFiles%\Windows Defender\MsMpeng.exe"; instanceGuid = "{D68DDC3A-831F-4FAE-9E44-DA132C1ACF46}"; productState = "266240"; timestamp = "Wed, 18 Sep 2013 09:03:19 GMT";
                                        // Values seen from specific products are mapped directly;
                                        // any other value falls through to the default branch and
                                        // is decoded bit by bit.
                                        case "462848": // displayName = "Avira Antivirus"; instanceGuid = "{4FF0B5B2-2475-BD29-EEEC-CAB013150BEC}"; pathToSignedProductExe = "C:\Program Files (x86)\Avira\Antivirus\avguix.exe"; pathToSignedReportingExe = "C:\Program Files (x86)\Avira\Antivirus\avgnt.exe"; productState = "462848"; timestamp = "Sat, 25 Nov 2017 10:39:23 GMT";
                                        case "331776": // displayName = "ESET NOD32 Antivirus"; instanceGuid = "{D68DDC3A-831F-4fae-9E44-DA132C1ACF46}"; pathToSignedProductExe = "%ProgramFiles%\ESET\ESET NOD32 Antivirus\egui.exe"; pathToSignedReportingExe = "%ProgramFiles%\ESET\ESET NOD32 Antivirus\ekrn.exe"; productState = "331776"; timestamp = "Mon, 17 Dec 2018 07:57:12 GMT"; versionNumber = "11.2";
                                        case "397312": // displayName = "ESET NOD32 Antivirus"; instanceGuid = "{D68DDC3A-831F-4FAE-9E44-DA132C1ACF46}"; pathToSignedProductExe = "C:\Program Files\ESET\ESET NOD32 Antivirus\egui.exe"; pathToSignedReportingExe = "C:\Program Files\ESET\ESET NOD32 Antivirus\ekrn.exe"; productState = "397312"; timestamp = "Tue, 10 Feb 2015 12:29:33 GMT";
                                        case "397568": // displayName = "ESET Endpoint Security"; instanceGuid = "{D68DDC3A-831F-4FAE-9E44-DA132C1ACF46}"; pathToSignedProductExe = "C:\Program Files\ESET\ESET Endpoint Security\egui.exe"; pathToSignedReportingExe = "C:\Program Files\ESET\ESET NOD32 Antivirus\ekrn.exe"; productState = "397568"; timestamp = "Tue, 10 Feb 2015 12:44:23 GMT";
                                            cf.ProductUpToDate = true;
                                            cf.ScanEngineActive = true;
                                            break;
                                        // up to date (manual scan required), engine active
                                        case "462864": // displayName = "Avira Antivirus"; instanceGuid = "{4FF0B5B2-2475-BD29-EEEC-CAB013150BEC}"; pathToSignedProductExe = "C:\Program Files (x86)\Avira\Antivirus\avguix.exe"; pathToSignedReportingExe = "C:\Program Files (x86)\Avira\Antivirus\avgnt.exe"; productState = "462864"; timestamp = "Wed, 10 Dec 2014 08:45:49 GMT";
                                        case "266256": // displayName = "Defend Entire Computer:Files,Programs,Email,Network Stop all + Remove  Scan Weekly Scan Your PC Windows Defender"; versionNumber = "4.2.5"; pathToSignedProductExe = "%ProgramFiles%\Windows Defender\MSASCui.exe"; pathToSignedReportingExe = "%ProgramFiles%\Windows Defender\MsMpeng.exe"; instanceGuid = "{D68DDC3A-831F-4FAE-9E44-DA132C1ACF46}"; instanceGuid = "{D68DDC3A-831F-4FAE-9E44-DA132C1ACF46}"; productState = "266256"; timestamp = "Wed, 18 Sep 2013 09:07:36 GMT";
                                        case "397328": // displayName = "ESET NOD32 Antivirus"; instanceGuid = "{D68DDC3A-831F-4fae-9E44-DA132C1ACF46}"; pathToSignedProductExe = "%ProgramFiles%\ESET\ESET NOD32 Antivirus\egui.exe"; pathToSignedReportingExe = "%ProgramFiles%\ESET\ESET NOD32 Antivirus\ekrn.exe"; productState = "397328"; timestamp = "Mon, 19 Jul 2010 23:35:57 GMT"; versionNumber = "4.0";
                                        case "397584": // displayName = "ESET NOD32 Antivirus"; instanceGuid = "{D68DDC3A-831F-4FAE-9E44-DA132C1ACF46}"; pathToSignedReportingExe = "C:\Program Files\ESET\ESET NOD32 Antivirus\ekrn.exe"; pathToSignedProductExe = "C:\Program Files\ESET\ESET NOD32 Antivirus\egui.exe"; productState = "397584"; timestamp = "Thu, 10 Feb 2011 07:45:28 GMT";
                                        case "331792": // displayName = "ESET NOD32 Antivirus"; instanceGuid = "{D68DDC3A-831F-4fae-9E44-DA132C1ACF46}"; pathToSignedProductExe = "%ProgramFiles%\ESET\ESET NOD32 Antivirus\egui.exe"; pathToSignedReportingExe = "%ProgramFiles%\ESET\ESET NOD32 Antivirus\ekrn.exe"; productState = "331792"; timestamp = "Mon, 17 Dec 2018 07:57:40 GMT"; versionNumber = "4.2,";
                                            cf.ProductUpToDate = false;
                                            cf.ScanEngineActive = true;
                                            break;
                                        // up to date, engine not active
                                        case "262144": // displayName = "Kaspersky Anti-Virus"; instanceGuid = "{09724D33-6D65-1CB3-4628-C0BD280A8133}"; pathToSignedProductExe = "C:\Program Files (x86)\Kaspersky Lab\Kaspersky Anti-Virus 7.0\avp.exe"; pathToSignedReportingExe = "C:\Program Files (x86)\Kaspersky Lab\Kaspersky Anti-Virus 7.0\avp.exe"; productState = "262144"; timestamp = "Sat, 24 Apr 2010 15:16:09 GMT";
                                        case "393472": // displayName = "ESET NOD32 Antivirus"; instanceGuid = "{D68DDC3A-831F-4FAE-9E44-DA132C1ACF46}"; pathToSignedProductExe = "C:\Program Files\ESET\ESET NOD32 Antivirus\egui.exe"; pathToSignedReportingExe = "C:\Program Files\ESET\ESET NOD32 Antivirus\ekrn.exe"; productState = "393472"; timestamp = "Tue, 10 Feb 2015 12:29:42 GMT";
                                        case "270336":  // displayName = "Avira Antivirus"; instanceGuid = "{12F82414-BA0E-E757-0C78-52E271DAAF4A}"; pathToSignedProductExe = "C:\Program Files (x86)\Common Files\Avira\Antivirus\sched.exe"; pathToSignedReportingExe = "C:\Program Files (x86)\Common Files\Avira\Antivirus\avsch.exe"; productState = "270336"; timestamp = "Fri, 25 Sep 2015 06:51:07 GMT";
                                            cf.ProductUpToDate = true;
                                            cf.ScanEngineActive = false;
                                            break;
                                        // not up to date, engine not active
                                        case "262160": // displayName = "Kaspersky Anti-Virus"; instanceGuid = "{09724D33-6D65-1CB3-4628-C0BD280A8133}"; pathToSignedProductExe = "C:\Program Files (x86)\Kaspersky Lab\Kaspersky Anti-Virus 7.0\avp.exe"; pathToSignedReportingExe = "C:\Program Files (x86)\Kaspersky Lab\Kaspersky Anti-Virus 7.0\avp.exe"; productState = "262160"; timestamp = "Sat, 24 Apr 2010 15:18:08 GMT";
                                        case "393488": // displayName = "ESET NOD32 Antivirus"; instanceGuid = "{D68DDC3A-831F-4FAE-9E44-DA132C1ACF46}"; pathToSignedProductExe = "C:\Program Files\ESET\ESET NOD32 Antivirus\egui.exe"; pathToSignedReportingExe = "C:\Program Files\ESET\ESET NOD32 Antivirus\ekrn.exe"; productState = "393488"; timestamp = "Tue, 10 Feb 2015 12:44:34 GMT";
                                        case "393232": // displayName = "ESET NOD32 Antivirus"; instanceGuid = "{D68DDC3A-831F-4FAE-9E44-DA132C1ACF46}"; pathToSignedProductExe = "%ProgramFiles%\ESET\ESET NOD32 Antivirus\egui.exe"; pathToSignedReportingExe = ""%ProgramFiles%\ESET\ESET NOD32 Antivirus\ekrn.exe""; productState = "393232"; timestamp = "Sat, 16 Mar 2013 06:13:59 GMT";
                                            cf.ProductUpToDate = false;
                                            cf.ScanEngineActive = false;
                                            break;
                                        // Decoding errors are only logged, leaving the object's
                                        // flags at their false defaults.
                                        default:
                                            try
                                            {
                                                cf = resolveCode(cf, productStateRaw);
                                            }
                                            catch (Exception)
                                            {
                                                log.Debug("Unknown AV product code, wmi v2, " + productStateRaw);
                                            }
                                            break;
                                    }
                                }
                                // The file version overrides any versionNumber read from WMI; if
                                // paths are missing the earlier value stays.
                                try
                                {
                                    string pt2LogEx = mo.GetPropertyValue("pathToSignedReportingExe").ToString();
                                    string pt2PEx = mo.GetPropertyValue("pathToSignedProductExe").ToString();
                                    cf.ProductVersion = getProductVersion(pt2PEx,pt2LogEx);
                                }
                                catch (Exception)
                                { }
                                AVProducts.Add(cf);

                                // Each WMI object is disposed as soon as it has been read.
                                mo.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception epxe) { log.Error("Helpers,  getAvailableAvs", epxe); }
        }

        private void loadAvailableFWs(SecurityCenterVersion scVers)
        {
            try
            {
                WMI wmi = null;
                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V1)
                {
                    wmi = new WMI("localhost", "SecurityCenter");
                }
                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V2)
                {
                    wmi = new WMI("localhost", "SecurityCenter2");
                }
                if (wmi != null)
                {
                    using (ManagementObjectCollection moc = wmi.query("select * from FirewallProduct"))
                    {
                        if (moc.Count >= 1)
                        {
                            foreach (ManagementObject mo in moc)
                            {
                                FirewallObject cf = new FirewallObject();
                                // Same loading rules as the antivirus list, with Enabled as the
                                // only state value.
                                cf.Name = mo.GetPropertyValue("displayName").ToString();
                                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V1)
                                {
                                    Boolean isEnabled = Boolean.Parse(mo.GetPropertyValue("Enabled").ToString());
                                    String pVersion = mo.GetPropertyValue("versionNumber").ToString();
                                    cf.Enabled = isEnabled;
                                    cf.ProductVersion = pVersion;
                                }
                                if (scVers == SecurityCenterVersion.SECURITY_CENTER_V2)
                                {
                                    string productStateRaw = mo.GetPropertyValue("productState").ToString();
                                    log.Debug("FW: " + productStateRaw);
                                    /*
                                    http://community.sophos.com/kb/en-us/111049
                                                               1000 (decimal)   2       7      2       7      2       7      2       7      2        0       3
                                    Sample data received: 0x 000401 0F       00010001 0F 00000000 0F 00000001 0F 00010001 0F 01      00       11                       Key
                                    Sample data received: 0x 000401 0F       00010000 0F 00000000 0F 00000001 0F 00010000 0F 01      00       11                       Value
                                    Enabled and Updated -------------------/-------------/-------------/-------------/-------/--------/---------^^  0x11 - On & up to date    668113
                                    Enabled and Not Updated ---------------/-------------/-------------/-------------/-------/--------/---------^^  0x01 - On & not update     70673
                                    Disabled and Updated ------------------/-------------/-------------/-------------/-------/--------/---------^^  0x10 - Off & up to da        294
                                    Disabled and Not Updated --------------/-------------/-------------/-------------/-------/--------/---------^^  0x00 - Off & not upd     333004
                                                               1000 (decimal)   2       7      2       7      2       7      2       7      2
                                    0x 000401      0F       00010001 0F 00000000 0F 00000001 0F 00010001 0F 01      00       11

                                    266256  Firewall Product is Enabled and Up to Date
                                    262160  Firewall Product is disabled and Not Up to Date
                                    */
                                    switch (productStateRaw)
                                    {
                                        case "266256":
                                            cf.Enabled = true;
                                            break;
                                        case "262160":
                                            cf.Enabled = false;
                                            break;
                                        default:
                                            // Unlike the antivirus branch this is not wrapped, so
                                            // an exception ends the whole firewall load and is
                                            // only logged by the outer catch.
                                            cf = resolveCode(cf, productStateRaw);
                                            break;
                                    }
                                }
                                try
                                {
                                    string pt2LogEx = mo.GetPropertyValue("pathToSignedReportingExe").ToString();
                                    string pt2PEx = mo.GetPropertyValue("pathToSignedProductExe").ToString();
                                    cf.ProductVersion = getProductVersion(pt2PEx,pt2LogEx);
                                }
                                catch (Exception)
                                { }
                                FirewallProducts.Add(cf);
                                mo.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception epxe) { log.Error("Helpers,  getAvailableFWs", epxe); }
        }


        /// <summary>
        /// Tries to get the product version first via pathProductExe, if not possible try the pathReportingExe
        /// </summary>
        /// <param name="pathProductExe"></param>
        /// <param name="pathReportExe"></param>
        /// <returns></returns>
        private string getProductVersion(string pathProductExe, string pathReportExe)
        {
            Boolean invalidProductPath = false;
            string prodVersion = string.Empty;
            if (string.IsNullOrEmpty(pathProductExe))
                invalidProductPath = true;
            else
            {
                if (pathProductExe.StartsWith("%"))
                {
                    // Only a leading variable is expanded; for "%ProgramFiles%\X\y.exe" envName is
                    // "%ProgramFiles%". An unset variable makes Replace remove it, leaving a
                    // relative path that is unlikely to exist.
                    string envName = pathProductExe.Substring(0, pathProductExe.LastIndexOf("%") + 1);
                    string envVar = System.Environment.GetEnvironmentVariable(envName.Replace("%", ""));
                    pathProductExe = pathProductExe.Replace(envName, envVar);
                }
                // A missing product file switches to the reporting file.
                if (!System.IO.File.Exists(pathProductExe))
                    invalidProductPath = true;
            }

            FileVersionInfo fvi = null;
            if (invalidProductPath)
            {
                if (!string.IsNullOrEmpty(pathReportExe))
                {
                    if (pathReportExe.StartsWith("%"))
                    {
                        string envName = pathReportExe.Substring(0, pathReportExe.LastIndexOf("%") + 1);
                        string envVar = System.Environment.GetEnvironmentVariable(envName.Replace("%", ""));
                        pathReportExe = pathReportExe.Replace(envName, envVar);
                    }
                    if (System.IO.File.Exists(pathReportExe))
                        fvi = FileVersionInfo.GetVersionInfo(pathReportExe);
                }
            }
            else
                fvi = FileVersionInfo.GetVersionInfo(pathProductExe);
            if (fvi != null)
                prodVersion = fvi.ProductVersion;
            return prodVersion;
        }

        /// <summary>
        /// Decodes the firewall state from the middle byte of the packed value: 266256 is 0x041010,
        /// giving "10", so enabled.
        /// </summary>
        private FirewallObject resolveCode(FirewallObject fwObj, string productStateRaw)
        {
            long stateInt = 0;
            // An unparsable value stays 0 and decodes as "000000", so disabled.
            long.TryParse(productStateRaw, out stateInt);
            // At least six hex digits, so both Substring calls are in range for any non-negative
            // value; values above six digits shift the bytes being read.
            string stateHex = string.Format("{0:X6}", stateInt);
            string flagByte1 = stateHex.Substring(2, 2);

            switch (flagByte1)
            {
                case "10":
                case "11":
                    fwObj.Enabled = true;
                    break;
                case "00":
                case "01":
                    fwObj.Enabled = false;
                    break;
                default:
                    fwObj.Enabled = false;
                    break;
            }
            return fwObj;
        }

        /// <summary>
        /// Decodes an antivirus state: 397328 is 0x061010, the middle byte "10" means the engine is
        /// on and the low byte "10" means signatures are out of date.
        /// </summary>
        private AntivirusObject resolveCode(AntivirusObject avObj, string productStateRaw)
        {
            long stateInt = 0;
            long.TryParse(productStateRaw, out stateInt);
            string stateHex = string.Format("{0:X6}", stateInt);
            string flagByte2 = stateHex.Substring(4, 2);
            string flagByte1 = stateHex.Substring(2, 2);

            // Only "00" counts as up to date; any other low byte is treated as out of date.
            switch (flagByte2)
            {
                case "00":
                    avObj.ProductUpToDate = true;
                    break;
                case "10":
                    avObj.ProductUpToDate = false;
                    break;
                default:
                    avObj.ProductUpToDate = false;
                    break;
            }
            log.Debug("UpdateState: " + flagByte2);

            // "10" and "11" mean on; every other value is treated as off.
            switch (flagByte1)
            {
                case "10":
                case "11":
                    avObj.ScanEngineActive = true;
                    break;
                case "00":
                case "01":
                    avObj.ScanEngineActive = false;
                    break;
                default:
                    avObj.ScanEngineActive = false;
                    break;
            }
            log.Debug("ScanEngineState: " + flagByte1);

            return avObj;
        }
    }

    #region objects
    public class AntivirusObject
    {
        private String name;
        private String productVersion = string.Empty;
        private Boolean productUpToDate;
        private Boolean scanEngineActive;
        public String Name { get { return name; } set { name = value; } }
        public String ProductVersion { get { return productVersion; } set { productVersion = value; } }
        public Boolean ProductUpToDate { get { return productUpToDate; } set { productUpToDate = value; } }
        public Boolean ScanEngineActive { get { return scanEngineActive; } set { scanEngineActive = value; } }
    }

    public class FirewallObject
    {
        private String name;
        private String productVersion = string.Empty;
        private Boolean enabled;
        public String Name { get { return name; } set { name = value; } }
        public String ProductVersion { get { return productVersion; } set { productVersion = value; } }
        public Boolean Enabled { get { return enabled; } set { enabled = value; } }
    }
    #endregion

}
