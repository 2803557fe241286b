/*
 * Runs the antivirus health check and builds its Result. getSecurePointAVInfo first checks for the
 * product through registry keys or the guard service. When a license ID is given and no matching
 * setup is running, it downloads the product and installs it silently with msiexec, but a missing
 * product still ends the run as an error. If the state is still Ok, it reads data on a separate
 * STA thread, preferring the status registry key and falling back to the COM wrapper. It then
 * grades update age, license expiry, real-time protection and threat entries, writing each finding
 * both as a result value and as a line of the readable message.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.SecurePointAVHealthAgent
{
    public class SecurePointAVFuncs
    {
        /// <summary>
        /// Uses the agent class as the logger type, so this helper and the agent write under one
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SecurePointAVHealthAgent));

        /// <summary>
        /// Fills the caller's result in place and returns the same object. maxDays bounds the age
        /// of the signature update; a negative minLicenseBeforeExpiration turns the license check
        /// into information only. The data phase runs only if the incoming state is still Ok after
        /// the install phase.
        /// </summary>
        public Result getSecurePointAVInfo(int maxDays, int minLicenseBeforeExpiration, string licenseID, Result result)
        {
            SecurePointAVData data;
            // Collected lines become result.Message at the end and replace any message the result
            // already had.
            StringBuilder log = new StringBuilder();
            log.AppendLine("Securepoint AV Health");
            log.AppendLine("------------------------------------");
            try
            {
                #region Hauptfunktionalität
                // When no product is found, the run is marked as error even after a successful
                // install; the new installation is only read on a later call.
                if (!isInstalled())
                {
                    // Product isn't installed
                    if (!String.IsNullOrEmpty(licenseID))
                    {
                        // Skips installing while an msiexec process for this installer already
                        // runs, so overlapping runs do not start a second setup.
                        if (!IsSetupRunning())
                        {
                            InstallResult iRes = installSP(licenseID);
                            if (!iRes.IsSuccess)
                            {
                                // Behandeln der Fehler

                                ResultValue val = new ResultValue(ResultState.Error);
                                // The exit code stays at -1 when installSP threw before msiexec
                                // produced one.
                                val.addValue("exitCode", iRes.ExitCode);

                                log.AppendLine("---Error: Installation of SecurePoint AV has failed with exit Code " + iRes.ExitCode.ToString());
                                log.AppendLine("-----Please check the SetupLog within C:\\ProgramData\\QuaneVex3\\SecurePointAV for more information!");

                                if (!String.IsNullOrEmpty(iRes.ErrMessage))
                                {
                                    val.addValue("errMsg", iRes.ErrMessage);
                                    log.AppendLine("---Detected error: " + iRes.ErrMessage);
                                }

                                result.State = ResultState.Error;
                                result.addValue("installErr", val);
                            }
                        }
                        else
                        {
                            log4.Debug("There seems to be a setup is already running, so no install!");
                        }
                    }
                    // Set whatever the install outcome was, which also keeps the data phase below
                    // from running.
                    result.State = ResultState.Error;
                    result.addValue("notInstalled", new ResultValue(ResultState.Error));
                    log.AppendLine("---ERROR: No product found!");
                }
                #endregion Hauptfunktionalität
            }
            catch (Exception ex)
            {
                log4.Error("Securepoint AV in funcs", ex);
                result.State = ResultState.Error;
                log.AppendLine("--ERROR: An unknown error has occured during the initialisation of our Securepoint AV check!");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            //This will not run on state error or warn
            try
            {
                // Only an Ok state reaches data collection; any earlier error leaves the message
                // with just the install lines.
                if (result.State == ResultState.Ok)
                {
                    // Assigned before the thread starts so it is definitely assigned for the later
                    // null test; if the reader throws, it stays null and leads to the comErr
                    // branch.
                    data = null;

                    // The event lets the calling thread block until the worker finishes, whether
                    // the worker returns normally or through an exception.
                    using (ManualResetEventSlim mre = new ManualResetEventSlim(false))
                    {
                        // A dedicated thread lets the COM wrapper run in a single-threaded
                        // apartment whatever the caller's apartment is.
                        Thread thread = new Thread(delegate ()
                        {
                            try
                            {
                                if (IsRegistryApiAvailable())
                                {
                                    data = getAVDataFromRegistry();
                                }
                                else
                                {
                                    data = getAVDataFromWrapper();
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("SecurePoint AV data collection failed", ex);
                            }
                            finally
                            {
                                // Set in finally so the Wait below returns even when a reader
                                // throws.
                                mre.Set();
                            }
                            return;
                        });
                        // The apartment state must be set before Start to take effect.
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.IsBackground = true;
                        thread.Start();
                        // No timeout is given, so the caller blocks for as long as the reader
                        // takes.
                        mre.Wait();
                    }

                    if (data != null)
                    {

                        #region Engine Version
                        ResultValue productinfo = new ResultValue(ResultState.None);

                        log.AppendLine("--INFO: Engine Version: " + data.UpdateInfo.EngineVersion);
                        productinfo.addValue("engVers", data.UpdateInfo.EngineVersion);
                        #endregion Engine Version

                        #region Database
                        bool problem = false;
                        // Age is compared in fractional days: with maxDays 4, an update 4.5 days
                        // old gives 4.5 > 4 and an error, while exactly 4.0 stays Ok. An update
                        // date left at MinValue always exceeds the limit.
                        if ((DateTime.Now - data.UpdateInfo.LastUpdateAV).TotalDays > maxDays)
                        {
                            problem = true;
                            result.State = ResultState.Error;
                            log.AppendLine("--ERROR: Last AV update is from " + data.UpdateInfo.LastUpdateAV.ToString() + " ( " + data.UpdateInfo.DatabaseVersionAV + " )");
                            productinfo.addValue("avUpdState", ResultState.Error);
                        }
                        else
                        {
                            productinfo.addValue("avUpdState", ResultState.Ok);
                            log.AppendLine("--OK: Last AV update is from " + data.UpdateInfo.LastUpdateAV.ToString() + " ( " + data.UpdateInfo.DatabaseVersionAV + " )");
                        }

                        productinfo.addValue("avUpdDate", data.UpdateInfo.LastUpdateAV);
                        productinfo.addValue("avUpdVers", data.UpdateInfo.DatabaseVersionAV);

                        log.AppendLine();
                        #endregion Database

                        #region License
                        // -1 marks license data as unavailable and skips the whole license
                        // section; the wrapper reader sets it when the days string does not parse.
                        int licDays = data.LicenseInfo.DaysLeft;
                        if (licDays != -1)
                        {
                            // When an end date is known, the days are recomputed from it and any
                            // reader value is replaced. The cast truncates: an end date 29.9 days
                            // away gives 29, which is below a threshold of 30 and so an error.
                            if (data.LicenseInfo.EndDate != DateTime.MinValue)
                            {
                                productinfo.addValue("licDate", data.LicenseInfo.EndDate);
                                licDays = (int)(data.LicenseInfo.EndDate - DateTime.Now).TotalDays;
                            }

                            // A negative threshold only reports the days, with state None.
                            if (minLicenseBeforeExpiration >= 0)
                            {
                                if (licDays < minLicenseBeforeExpiration)
                                {
                                    problem = true;
                                    result.State = ResultState.Error;
                                    log.AppendLine("--ERROR: License expires in " + licDays.ToString() + " days");
                                    productinfo.addValue("licState", ResultState.Error);
                                }
                                else
                                {
                                    log.AppendLine("--OK: License expires in " + licDays.ToString() + " days");
                                    productinfo.addValue("licState", ResultState.Ok);
                                }
                            }
                            else
                            {
                                log.AppendLine("--INFO: License expires in " + licDays.ToString() + " days");
                                productinfo.addValue("licState", ResultState.None);
                            }
                            productinfo.addValue("licExpDays", licDays);
                        }
                        #endregion License

                        #region Overall State
                        // This summary covers only update age and license; the guard and
                        // infections have their own values below.
                        if (problem)
                        {
                            productinfo.addValue("summaryState", ResultState.Error);
                        }
                        else
                        {
                            productinfo.addValue("summaryState", ResultState.Ok);
                        }
                        #endregion Overall State

                        result.addValue("prodInfo", productinfo);
                        log.AppendLine();

                        #region Engines
                        log.AppendLine("Module Overview");
                        log.AppendLine("-------------------------------------");

                        ResultValue modInf = new ResultValue(ResultState.None);

                        bool modProb = false;
                        #region RealtimeProtection
                        // A disabled guard alone turns the whole result into an error.
                        if (!data.IsProtectionEnabled)
                        {
                            modProb = true;
                            result.State = ResultState.Error;
                            log.AppendLine("--ERROR: Guard is deactivated");
                            modInf.addValue("realProtState", ResultState.Error);
                        }
                        else
                        {
                            modInf.addValue("realProtState", ResultState.Ok);
                            // realProtIsEn is added only when the guard is on.
                            modInf.addValue("realProtIsEn", "1");

                            log.AppendLine("--OK: Guard is activated");
                        }
                        #endregion

                        if (modProb)
                        {
                            modInf.addValue("summaryState", ResultState.Error);
                        }
                        else
                        {
                            modInf.addValue("summaryState", ResultState.Ok);
                        }

                        result.addValue("modInf", modInf);
                        log.AppendLine();
                        #endregion Engines

                        #region Viruses
                        log.AppendLine("Virus Overview");
                        log.AppendLine("-----------------------------");

                        int virFound = 0;
                        if (data.ActiveVirusInfections.Count > 0)
                        {
                            foreach (VirusObject vObj in data.ActiveVirusInfections)
                            {
                                // Only Exists, Unknown and SharePoint count as unhandled; removed,
                                // mailed, ignored and other states are passed over. Each match
                                // sets the result to error and adds its own virInf value under the
                                // same key.
                                if (vObj.Status == EntryStatus.Exists || vObj.Status == EntryStatus.Unknown || vObj.Status == EntryStatus.SharePoint)
                                {
                                    result.State = ResultState.Error;
                                    virFound++;
                                    ResultValue vir = new ResultValue(ResultState.Error);

                                    log.AppendLine("---ERROR: Found infection " + vObj.VirusName + " , detected on " + vObj.FoundTime.ToString());
                                    log.AppendLine("------------State: " + vObj.Status.ToString());
                                    log.AppendLine("------------Filename: " + vObj.FileName);

                                    vir.addValue("name", vObj.VirusName);
                                    vir.addValue("foundTime", vObj.FoundTime);
                                    vir.addValue("virState", vObj.Status.ToString());
                                    // Only the result value gets the shortened path; the message
                                    // lines above keep the full one.
                                    vir.addValue("file", shortenFilePath(vObj.FileName));

                                    result.addValue("virInf", vir);
                                    log.AppendLine();
                                }
                            }
                        }

                        // Also reached when every entry was in a handled state, so such entries
                        // still report no virus found.
                        if (virFound == 0)
                        {
                            log.AppendLine("--OK: No unhandled infections found!");
                            result.addValue("noVirFnd", new ResultValue(ResultState.Ok));
                        }

                        #endregion Viruses
                    }
                    else
                    {
                        // data is null only when the reader threw. The registry reader rethrows
                        // its errors, while the wrapper reader fails this way only while creating
                        // its interface.
                        result.addValue("comErr", new ResultValue(ResultState.Error));
                        log.AppendLine("--ERROR: No information available from the API!");
                        result.State = ResultState.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("SecurePoint AV unknown error", ex);
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                log.AppendLine("--ERROR: An unknown error has occured during the execution of our Securepoint AV check!");
                result.State = ResultState.Error;
            }

            // The message is assembled only here, so lines from both phases land in one text.
            result.Message = log.ToString();
            return result;
        }

        /// <summary>
        /// Paths over 78 characters keep their first and last 35 characters joined by "(..)"; a
        /// 100-character path becomes 35 + 4 + 35 = 74 characters. Paths of 78 or fewer characters
        /// come back unchanged.
        /// </summary>
        public string shortenFilePath(string path)
        {
            if (path.Length > 78)
            {
                int spl = 35;
                string path1 = path.Substring(0, spl);
                string path2 = path.Substring(path.Length - 35);
                path = path1 + "(..)" + path2;
            }
            return path;
        }

        /// <summary>
        /// Gets Installation directory from "guardx" service (workaround for IKARUS sps)
        /// </summary>
        /// <returns>dir</returns>
        private string getPathForGuardService()
        {
            string dir = String.Empty;
            try
            {
                var ctrl = new ServiceControllerEx("GuardX");
                // Quotes are stripped so the result can go straight to File.Exists and
                // FileVersionInfo; any failure leaves the empty string.
                dir = ctrl.PathName.Replace("\"", "");
            }
            catch (Exception) { }
            return dir;
        }

        /// <summary>
        /// Reads every value through the COM interface. Each section has its own try, so one
        /// failing call keeps defaults and the next section still runs; the interface is released
        /// in finally. Creating the wrapper and interface happens before the try, so a failure
        /// there reaches the thread's handler and leaves the data null.
        /// </summary>
        private SecurePointAVData getAVDataFromWrapper()
        {
            SecurePointAVData retData = new SecurePointAVData();

            IIMACIWrapper wrapper = new IIMACIWrapper();
            IIMACIWrapper.IIMACI si = wrapper.getInstanceToInterface();

            try
            {
                // Any nonzero value counts as enabled.
                if (si.IsProtectionEnabled() == 0)
                {
                    retData.IsProtectionEnabled = false;
                }
                else
                {
                    retData.IsProtectionEnabled = true;
                }

                string datafFileTime = String.Empty;
                #region DataFile TIME
                try
                {
                    datafFileTime = si.DataFileTime();
                    // DateTime.Parse follows the current culture; on failure LastUpdateAV keeps
                    // its default and the raw text is logged.
                    retData.UpdateInfo.LastUpdateAV = DateTime.Parse(datafFileTime);
                }
                catch (Exception ex)
                {
                    log4.Debug("DateTime Parsing failed, raw: " + datafFileTime, ex);
                }
                #endregion DataFile TIME

                #region Engine Version
                // The product version of the service executable comes first; the COM engine
                // version is used when the path is empty, the file is missing or the version is
                // empty.
                var fileName = getPathForGuardService();
                if (!String.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    retData.UpdateInfo.EngineVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileName).ProductVersion;
                }

                if (String.IsNullOrEmpty(retData.UpdateInfo.EngineVersion))
                {
                    retData.UpdateInfo.EngineVersion = si.EngineVersion();
                }
                // Not guarded by an inner try, so a failure here skips the license and threat
                // sections and goes to the outer catch.
                retData.UpdateInfo.DatabaseVersionAV = si.DataFileVersion();
                #endregion Engine Version

                #region Licenses
                try
                {
                    // Text that is not an integer becomes -1, which makes the grader skip the
                    // license section.
                    retData.LicenseInfo.DaysLeft = int.Parse(si.ExpirationDaysLeft());
                }
                catch (Exception)
                {
                    log4.Debug("Expiration days left parsing failed");
                    retData.LicenseInfo.DaysLeft = -1;
                }
                string descrip = String.Empty;
                string own = String.Empty;
                string endD = String.Empty;
                string seri = String.Empty;
                sbyte vali = 0;
                sbyte fuzz = 0;
                try
                {
                    // Of the out values, only the description and end date are kept; a failing end
                    // date parse leaves the days-left value from above in use.
                    si.ExpirationGetBestLicense(out descrip, out own, out endD, out seri, out vali, out fuzz);
                    retData.LicenseInfo.EndDate = DateTime.Parse(endD);
                    retData.LicenseInfo.Description = descrip;
                }
                catch (Exception ex)
                {
                    log4.Debug("Detailed expiration license failed", ex);
                }
                #endregion Licenses

                #region Viruses
                string enumToken = String.Empty;
                try
                {
                    // The history is enumerated and then rewound, and entries are read until the
                    // token comes back null. The token is a Windows file time written as text and
                    // becomes the local detection time. A token that does not parse ends the loop
                    // through the catch, keeping the entries read so far.
                    si.EnumerateThreatHistory();
                    si.GetThreatHistoryRewind();

                    do
                    {
                        int sta = 0;
                        string virName = String.Empty;
                        string filNam = String.Empty;
                        string sigId = String.Empty;
                        string proces = String.Empty;
                        UInt32 threadID = 0;

                        si.GetThreatHistoryEntry(out enumToken, out sta, out virName, out filNam, out sigId, out proces, out threadID);
                        if (enumToken != null)
                        {
                            log4.Debug("Virus: " + enumToken + " , name: " + virName + " status " + sta + " , fileName: " + filNam + " , process:  " + proces + " threadID " + threadID + " sigID " + sigId);
                            VirusObject obj = new VirusObject();
                            obj.FoundTime = DateTime.FromFileTime(Int64.Parse(enumToken));
                            // The raw number is cast without a range check; values outside the
                            // enum print as numbers and match none of the active states.
                            obj.Status = (EntryStatus)sta;
                            obj.VirusName = virName;
                            obj.FileName = filNam;
                            obj.Process = proces;
                            retData.ActiveVirusInfections.Add(obj);
                        }
                    }
                    while (enumToken != null);
                }
                catch (Exception ex)
                {
                    log4.Debug("Virus enumerating failed!", ex);
                }
                #endregion Viruses

            }
            catch (Exception ex)
            {
                log4.Debug("SecurePoint AV, COM Wrapper", ex);
            }
            finally
            {
                try
                {
                    // Release errors are swallowed so they cannot replace the data already
                    // collected.
                    if (si != null)
                    {
                        wrapper.releaseIIMACIInterface(si);
                    }
                }
                catch (Exception) { }
            }
            return retData;
        }

        /// <summary>
        /// Reads the 64-bit view of the status key and its license and detection subkeys. A missing
        /// status key throws, and every failure is logged and rethrown so the caller sees null
        /// data. Dates that fail to parse stay at MinValue.
        /// </summary>
        private SecurePointAVData getAVDataFromRegistry()
        {
            SecurePointAVData retData = new SecurePointAVData();
            try
            {
                RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using (key)
                {
                    using (RegistryKey root = key.OpenSubKey(@"SOFTWARE\Ikarus\guardx\status"))
                    {
                        if (root == null)
                        {
                            throw new Exception("IKARUS status registry not found");
                        }

                        // A missing value defaults to 0, so only an explicit 1 counts as enabled.
                        retData.IsProtectionEnabled = Convert.ToInt32(root.GetValue("OnAccessEnabled", 0)) == 1;
                        retData.UpdateInfo.EngineVersion = Convert.ToString(root.GetValue("T3EngineVersion"));
                        retData.UpdateInfo.DatabaseVersionAV = Convert.ToString(root.GetValue("T3DatabaseVersion"));

                        DateTime dbDate;
                        // The database date is tried first and the last update time second; if
                        // both fail, MinValue stays and the age check reports an error.
                        if (!TryParseIsoDate(Convert.ToString(root.GetValue("T3DatabaseDate")), out dbDate))
                        {
                            TryParseIsoDate(Convert.ToString(root.GetValue("LastUpdate")), out dbDate);
                        }
                        retData.UpdateInfo.LastUpdateAV = dbDate;

                        using (RegistryKey lic = key.OpenSubKey(@"SOFTWARE\Ikarus\guardx\status\license"))
                        {
                            if (lic != null)
                            {
                                retData.LicenseInfo.Description = Convert.ToString(lic.GetValue("Description"));
                                retData.LicenseInfo.Owner = Convert.ToString(lic.GetValue("Owner"));
                                retData.LicenseInfo.Serial = Convert.ToString(lic.GetValue("Serial"));
                                retData.LicenseInfo.IsValid = Convert.ToInt32(lic.GetValue("Valid", 0)) == 1;

                                DateTime endDate;
                                TryParseDateOnly(Convert.ToString(lic.GetValue("Enddate")), out endDate);
                                retData.LicenseInfo.EndDate = endDate;

                                if (retData.LicenseInfo.EndDate != DateTime.MinValue)
                                {
                                    // Whole days from today's UTC date: an end date 10 days ahead
                                    // gives 10, and a past date gives a negative number. The
                                    // grader recomputes this value from EndDate.
                                    retData.LicenseInfo.DaysLeft = (retData.LicenseInfo.EndDate - DateTime.UtcNow.Date).Days;
                                }
                            }
                        }

                        using (RegistryKey det = key.OpenSubKey(@"SOFTWARE\Ikarus\guardx\status\detection"))
                        {
                            if (det != null)
                            {
                                // Each subkey is one detection; entries of every state are kept
                                // and filtered only during grading.
                                foreach (string sub in det.GetSubKeyNames())
                                {
                                    using (RegistryKey entry = det.OpenSubKey(sub))
                                    {
                                        if (entry == null) { continue; }

                                        VirusObject obj = new VirusObject();
                                        obj.VirusName = Convert.ToString(entry.GetValue("SignatureName"));
                                        obj.FileName = Convert.ToString(entry.GetValue("Path"));
                                        obj.Process = Convert.ToString(entry.GetValue("ProcessName"));

                                        DateTime foundTime;
                                        TryParseIsoDate(Convert.ToString(entry.GetValue("Timestamp")), out foundTime);
                                        obj.FoundTime = foundTime;

                                        string rawState = Convert.ToString(entry.GetValue("State"));
                                        EntryStatus state;
                                        // Names match case-insensitively after spaces are removed,
                                        // so "removed no backup" becomes RemovedNoBackup;
                                        // Enum.TryParse also accepts numeric text such as "2" for
                                        // Removed. A missing or unmatched state becomes Unknown,
                                        // which the grader counts as an active infection.
                                        if (!Enum.TryParse(rawState?.Replace(" ", ""), true, out state))
                                        {
                                            state = EntryStatus.Unknown;
                                            if (!string.IsNullOrWhiteSpace(rawState))
                                            {
                                                log4.Debug("Unknown Securepoint state detected: " + rawState);
                                            }
                                        }
                                        obj.Status = state;

                                        retData.ActiveVirusInfections.Add(obj);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("SecurePoint AV registry read failed", ex);
                throw;
            }
            return retData;
        }

        /// <summary>
        /// The product counts as installed if the base key exists in either registry view; the
        /// service lookup runs only when both keys are absent. Any exception gives false.
        /// </summary>
        public bool isInstalled()
        {
            bool retVal = false;
            try
            {
                if (RegistryKeyExists(RegistryView.Registry64, @"SOFTWARE\Ikarus\guardx") ||
                    RegistryKeyExists(RegistryView.Registry32, @"SOFTWARE\Ikarus\guardx"))
                {
                    return true;
                }

                retVal = Helpers.ServiceInfo.Services.IsServiceInstalled("GuardX");
            }
            catch (Exception ex)
            {
                log4.Debug("SecurePoint AV, isInstalled", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Any failure, such as denied access, counts as a missing key.
        /// </summary>
        private bool RegistryKeyExists(RegistryView view, string keyPath)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    return key != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The registry reader is chosen only when the status key exists in the 64-bit view and
        /// carries OnAccessEnabled; otherwise the COM wrapper is used.
        /// </summary>
        private bool IsRegistryApiAvailable()
        {
            if (!RegistryKeyExists(RegistryView.Registry64, @"SOFTWARE\Ikarus\guardx\status"))
            {
                return false;
            }

            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Ikarus\guardx\status"))
                {
                    return key.GetValue("OnAccessEnabled") != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// You need the administrator rights to use this function
        /// </summary>
        /// <returns></returns>
        public bool isSPInstalled()
        {
            bool retVal = false;
            try
            {
                if (Helpers.ServiceInfo.Services.IsServiceInstalled("GuardX"))
                {
                    using (var ctrl = new ServiceControllerEx("GuardX"))
                    {
                        // Tells this vendor's build apart from other installs of the same service
                        // by the vendor name in the service image path, compared in lower case.
                        if (ctrl.PathName.ToLower().Contains("securepoint"))
                        {
                            retVal = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("SecurePoint AV, isInstalled", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Downloads the package zip once and reuses it on later calls, clears an earlier
        /// extraction, extracts the package and runs the MSI quietly with a verbose log. Any
        /// exception leaves IsSuccess false and ExitCode -1.
        /// </summary>
        public InstallResult installSP(string licenseID)
        {
            var inRes = new InstallResult();
            try
            {
                string downloadUrl = @"https://downloads.example/av-installer/download";
                string zipPath = @"C:\ProgramData\quanevex3\SecurePointAV";
                string sp_zip = Path.Combine(zipPath, "SP_AV.zip");

                if (!System.IO.Directory.Exists(zipPath))
                {
                    Directory.CreateDirectory(zipPath);
                }

                if (!File.Exists(sp_zip))
                {
                    log4.Debug("Starting download of securepoint AV");
                    WebClient myWebClient = new WebClient();
                    myWebClient.DownloadFile(downloadUrl, sp_zip);

                    log4.Debug("Download of securepoint AV finished");
                }

                if (File.Exists(sp_zip))
                {
                    log4.Debug("File exists , now installing AV");

                    // An MSI left by an earlier extraction has its folder deleted so the new
                    // extraction does not collide with existing files.
                    var msiFilePath = FindMsiFile(zipPath);
                    if (!String.IsNullOrEmpty(msiFilePath))
                    {
                        try
                        {
                            if (msiFilePath.Contains(zipPath))
                            {
                                // existierende Folder im angedachten Zielverzeichnis löschen
                                Directory.Delete(Path.GetDirectoryName(msiFilePath), true);
                            }
                        }
                        catch (Exception) { }
                    }

                    ZipFile.ExtractToDirectory(sp_zip, zipPath);

                    msiFilePath = FindMsiFile(zipPath);

                    // Quotes are removed so the ID cannot close the quoted TID value early.
                    string safeLicenseID = (licenseID ?? String.Empty).Replace("\"", String.Empty);
                    // /l* writes a full log to SetupLog.txt, which the failure branch reads, and
                    // /q runs without UI.
                    string args = @"/l* " + zipPath + @"\SetupLog.txt /i " + msiFilePath + " TID=\"" + safeLicenseID + "\" ACCEPTLICENSEAGREEMENT=\"yes\" ACCEPTPRIVACYPOLICY=\"yes\" UPDATENOW=\"yes\" /q";

                    using (Process process = new Process())
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo(@"msiexec", args);
                        startInfo.UseShellExecute = false;
                        startInfo.CreateNoWindow = true;
                        startInfo.RedirectStandardOutput = true;
                        startInfo.WorkingDirectory = Path.GetDirectoryName(msiFilePath);
                        process.StartInfo = startInfo;

                        process.Start();
                        // Output is read to the end before WaitForExit, so a full pipe cannot
                        // block the child process.
                        process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        int excode = process.ExitCode;

                        if (excode == 0)
                        {
                            inRes.IsSuccess = true;
                        }
                        else
                        {
                            try
                            {
                                string setPath = zipPath + @"\SetupLog.txt";
                                // Only the invalid-TID abort line is turned into a message; any
                                // other failure reports just the exit code.
                                if (File.Exists(setPath) && FileTools.ReadAllText(setPath).Contains("No valid TID present. Aborting!"))
                                {
                                    inRes.ErrMessage = "Lizenz-ID (TID) ist ungültig!";
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("Detecting error reason failed", ex);
                            }
                        }

                        inRes.ExitCode = excode;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("SecurePoint AV , install failed", ex);
            }
            return inRes;
        }

        /// <summary>
        /// Searches subfolders too and returns the first match in enumeration order, or an empty
        /// string when the folder is missing or holds no MSI.
        /// </summary>
        public string FindMsiFile(string folderPath)
        {
            string msiFilePath = String.Empty;

            if (Directory.Exists(folderPath))
            {
                var m = Directory.GetFiles(folderPath, "*.msi", SearchOption.AllDirectories);
                if (m.Length > 0)
                {
                    msiFilePath = m[0];
                }
            }

            return msiFilePath;
        }

        /// <summary>
        /// Parses with the invariant culture, treats text without an offset as UTC and returns UTC;
        /// empty or unparsable text gives MinValue and false.
        /// </summary>
        private bool TryParseIsoDate(string raw, out DateTime result)
        {
            result = DateTime.MinValue;
            if (string.IsNullOrEmpty(raw)) { return false; }
            bool ok = DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result);
            if (!ok)
            {
                result = DateTime.MinValue;
                log4.Debug("ISO date parsing failed, raw: " + raw);
            }
            return ok;
        }

        /// <summary>
        /// Accepts only the exact year-month-day form with two-digit month and day; a value with a
        /// time part fails and gives MinValue.
        /// </summary>
        private bool TryParseDateOnly(string raw, out DateTime result)
        {
            result = DateTime.MinValue;
            if (string.IsNullOrEmpty(raw)) { return false; }
            bool ok = DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
            if (!ok)
            {
                result = DateTime.MinValue;
                log4.Debug("Date parsing failed, raw: " + raw);
            }
            return ok;
        }

        /// <summary>
        /// Concatenates the command line of the one process with this id through WMI; a process
        /// that has already exited yields an empty string.
        /// </summary>
        private string getCommandLines(int pid)
        {
            string cmdLine = "";
            using (ManagementObjectSearcher wmiData = new ManagementObjectSearcher(
                "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
            {
                foreach (ManagementObject process in wmiData.Get())
                {
                    cmdLine += (string)process["CommandLine"];
                    process.Dispose();
                }
            }

            return cmdLine;
        }

        /// <summary>
        /// An msiexec process counts only if its command line holds the download path fragment
        /// (case-sensitive) and the vendor name (case-insensitive). Errors for single processes are
        /// skipped so the remaining ones are still checked.
        /// </summary>
        private bool IsSetupRunning()
        {
            bool isRunning = false;
            try
            {
                Process[] revisions = Process.GetProcessesByName("msiexec");
                foreach (Process processElement in revisions)
                {
                    try
                    {
                        var cmdLines = getCommandLines(processElement.Id);
                        if (cmdLines.Contains("av-installer") && cmdLines.ToLower().Contains("securepoint"))
                        {
                            isRunning = true;
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Check if setup is running failed", ex);
            }
            return isRunning;
        }
    }

    public class InstallResult
    {
        /// <summary>
        /// -1 stays when no msiexec exit code was captured, such as when the download or extraction
        /// threw.
        /// </summary>
        int exitCode = -1;
        string errMessage = String.Empty;
        bool isSuccess = false;

        public bool IsSuccess { get => isSuccess; set => isSuccess = value; }
        public int ExitCode { get => exitCode; set => exitCode = value; }
        public string ErrMessage { get => errMessage; set => errMessage = value; }
    }
}
