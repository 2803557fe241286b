/*
 * Works out F-Secure health and records it two ways: as structured values on a Result and as a
 * text report. getFSecureState first confirms the installation through registry keys. It then
 * either runs polutil.exe, found under the registry install root, once per check and maps its
 * numeric replies through FSecureState, or falls back to getWMIStates when the tool is absent or
 * every reply is -1. Last, it inspects the product's services. Each section appends to the shared
 * oldmessage builder, which becomes result.Message at the end, and a failing check only ever
 * lowers result.State to Error; nothing here sets it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using log4net;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.FSecureHealthAgent
{
    class FSecureHealthFuncs
    {
        /// <summary>
        /// Argument lines passed to polutil, one per operation; callFSecureCLI picks one by
        /// operation, and each begins with a space.
        /// </summary>
        private const string OID_FIREWALL = " g 1.3.6.1.4.1.2213.25.1.70.20";
        private const string OID_REALTIMECHECK = " g 1.3.6.1.4.1.2213.12.1.111.2.10";
        private const string OID_UPDATED = " g 1.3.6.1.4.1.2213.12.2.140";

        /// <summary>
        /// WMI namespace used by every query in getWMIValues.
        /// </summary>
        private const string fsecureWMINameSpace = "Root\\FSECURE";

        /// <summary>
        /// The logger is keyed to the agent type, so output from here shares the agent's logger
        /// name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FSecureHealthAgent));

        /// <summary>
        /// Name patterns passed to getAutomaticServices to select which services getFSecureState
        /// inspects.
        /// </summary>
        private List<String> PRODUCTPATTERN = new List<string> {"F-Secure", "FSGKHS", "WithSecure"};
        /// <summary>
        /// Appended directly to the install root from getInstallation to form the polutil.exe path,
        /// in both checkPolutil and getPolutilData.
        /// </summary>
        private string commonpath = "\\common\\polutil.exe";
        /// <summary>
        /// Report text built up across getFSecureState and getWMIStates and never cleared, so a
        /// second call on the same instance would start with the first run's text.
        /// </summary>
        private StringBuilder oldmessage = new StringBuilder();

        /// <summary>
        /// Fills result in place and returns it. The sections run in order: install check, status
        /// source (polutil or WMI), then services. The last two are skipped entirely when
        /// result.State is Error after the install check.
        /// </summary>
        public Result getFSecureState(Result result, bool firewallcheck, int minDaysSinceLicenseExpiration)
        {
            // The header is appended to whatever the builder already holds.
            oldmessage.AppendLine("F-Secure Check");
            oldmessage.AppendLine("-----------------------------------");
            string installPath = null;
            try
            {
                //Erstmal prüfen ob es F-Secure gibt:
                try
                {
                    log4.Debug("Installcheck...");
                    // The registry lookup is retried once after a 500 ms pause before the product
                    // is reported missing.
                    if (!isInstalled())
                    {
                        log4.Debug("Not installed, try again...");
                        Thread.Sleep(500);
                        if (!isInstalled())
                        {
                            result.State = ResultState.Error;
                            oldmessage.AppendLine("ERROR: Installation not found!");
                            log4.Debug("Installation not found!");
                            result.addValue("notInstalled", new ResultValue(result.State));
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Unknown error while searching installation: " + ex.Message);
                    oldmessage.AppendLine("Unknown error occured.");
                    result.State = ResultState.Error;
                    result.addValue("unknownInitErr", new ResultValue(result.State));
                }

                // An Error from either the missing installation or the lookup exception stops
                // here, so the report holds only the header and that error line.
                if (result.State != ResultState.Error)
                {
                    try
                    {
                        // getInstallation handles its own registry errors and returns an empty
                        // string; an empty path makes checkPolutil choose WMI.
                        installPath = getInstallation();
                    }
                    catch (Exception)
                    {
                        installPath = string.Empty;
                    }

                    if (checkPolutil(installPath))
                    {
                        try
                        {
                            //Polutil is available
                            Dictionary<string, FSecureState> responses = getPolutilData(installPath, firewallcheck);
                            // null means polutil gave -1 for every operation it ran, for example
                            // because its output could not be parsed, so WMI is queried instead.
                            if (responses == null)
                            {
                                log4.Debug("No polutil data available. Will use WMI instead. ");
                                result = getWMIStates(result, firewallcheck, minDaysSinceLicenseExpiration);
                            }
                            else
                            {
                                //Polutil data available

                                bool errWarningInMessage = false;
                                // A warning in update, rts or, when queried, firewall sets the
                                // overall state to Error; the flag stops a second warning from
                                // writing the Overall-State line again.
                                foreach (var response in responses)
                                {
                                    if (response.Value.IsWarning && errWarningInMessage == false)
                                    {
                                        oldmessage.AppendLine("Overall-State: ERROR");
                                        result.State = ResultState.Error;
                                        errWarningInMessage = true;
                                    }
                                }

                                // item takes the overall state at this point, so it is Error when
                                // any polutil check warned.
                                ResultValue item = new ResultValue(result.State);


                                //Update Check
                                ResultValue valUpdateSt;
                                ResultState stateOfUpdate;

                                // Each check writes an "--Error: " or "--OK: " prefix first and
                                // completes the line with its label and long text.
                                if (responses["update"].IsWarning)
                                {
                                    oldmessage.Append("--Error: ");
                                    stateOfUpdate = ResultState.Error;
                                }
                                else
                                {
                                    oldmessage.Append("--OK: ");
                                    stateOfUpdate = ResultState.Ok;
                                }
                                item.addValue("updateState", stateOfUpdate);
                                item.addValue("updateStateText", responses["update"].LongFSecureState);
                                // Also adds a key named after the short state; for example, reply
                                // 32 (0x20) gives the key activevduptodate, so this key changes
                                // with the reply.
                                item.addValue(responses["update"].ShortFSecureState, responses["update"].StateRaw);

                                oldmessage.Append("Update state: ");
                                oldmessage.AppendLine(responses["update"].LongFSecureState);

                                //Firewall Check
                                ResultState stateOfFirewall;
                                // responses has a firewall entry only when firewallcheck is true,
                                // so the entry is read only inside this branch.
                                if (firewallcheck)
                                {
                                    if (responses["firewall"].IsWarning)
                                    {
                                        stateOfFirewall = ResultState.Error;
                                        oldmessage.Append("--Error: ");
                                        // The firewall text is a fixed Active or Not Active, while
                                        // the report line below uses polutil's long text.
                                        item.addValue("firewallStateText", "Not Active");
                                    }
                                    else
                                    {
                                        stateOfFirewall = ResultState.Ok;
                                        oldmessage.Append("--OK: ");
                                        item.addValue("firewallStateText", "Active");
                                    }
                                    item.addValue("firewallState", stateOfFirewall);
                                    oldmessage.Append("Firewall: ");
                                    oldmessage.AppendLine(responses["firewall"].LongFSecureState);
                                }
                                else
                                {
                                    // With the check turned off, the firewall is reported as
                                    // Information, not as a failure.
                                    stateOfFirewall = ResultState.Information;
                                    oldmessage.AppendLine("--Information: Firewall deactivated");
                                    item.addValue("firewallState", stateOfFirewall);
                                    item.addValue("firewallStateText", "deactivated");
                                }

                                //Realtimecheck
                                ResultState stateOfRealtimecheck;

                                if (responses["rts"].IsWarning)
                                {
                                    oldmessage.Append("--Error: ");
                                    stateOfRealtimecheck = ResultState.Error;
                                }
                                else
                                {
                                    oldmessage.Append("--OK: ");
                                    stateOfRealtimecheck = ResultState.Ok;
                                }
                                item.addValue("realtimecheckState", stateOfRealtimecheck);
                                item.addValue("realtimecheckStateText", responses["rts"].LongFSecureState);
                                oldmessage.Append("Realtimescan: ");
                                oldmessage.AppendLine(responses["rts"].LongFSecureState);
                                // All polutil values sit under one key. The per-check states here
                                // do not change result.State, because the warning loop above
                                // already did.
                                result.addValue("fsecurePolutilhealthcheck", item);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catches failures such as a missing dictionary key or polutil failing
                            // to start. The report shows the error, and the service check below
                            // still runs.
                            log4.Error("Unknown information from F-Secure installation: " + Environment.NewLine + ex.Message, ex);
                            oldmessage.AppendLine("Unknown information from F-Secure installation");
                            result.State = ResultState.Error;
                            result.addValue("responsePolutilError", new ResultValue(result.State));
                        }
                    }
                    else
                    {
                        // With no polutil.exe at the install path, WMI supplies the update,
                        // firewall, scanner and license data.
                        result = getWMIStates(result, firewallcheck, minDaysSinceLicenseExpiration);
                    }

                    oldmessage.AppendLine("");
                    oldmessage.AppendLine("F-Secure Services");
                    oldmessage.AppendLine("-----------------------------------");
                    // Set to true once any service problem is found; it only decides whether the
                    // all-running line is written at the end.
                    bool servicesOk = false;

                    List<ServiceController> svcCntls = Helpers.ServiceInfo.Services.getAutomaticServices(PRODUCTPATTERN, true);

                    // Finding no matching services counts as an error, not as an empty pass.
                    if (svcCntls.Count == 0)
                    {
                        oldmessage.AppendLine("--Error: No services found");
                        servicesOk = true;
                        result.State = ResultState.Error;
                        result.addValue("noServices", new ResultValue(ResultState.Error));
                    }
                    else
                    {
                        //Dienste im xml

                        ResultValue svcValue = null;
                        List<ResultValue> valList = new List<ResultValue>();
                        // Counts services that are not running; used for the group state and the
                        // two counters below.
                        int failedSvcCount = 0;

                        foreach (ServiceController svc in svcCntls)
                        {

                            // Any status other than Running, such as StartPending or Paused,
                            // counts as failed.
                            if (svc.Status == ServiceControllerStatus.Running)
                            {
                                svcValue = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                svcValue = new ResultValue(ResultState.Error);
                                oldmessage.AppendLine("--Error: Service " + svc.DisplayName + " not running.");
                                servicesOk = true;
                                failedSvcCount++;
                                result.State = ResultState.Error;
                            }
                            svcValue.addValue("dispName", svc.DisplayName);
                            svcValue.addValue("svcName", svc.ServiceName);
                            svcValue.addValue("svcState", svc.Status.ToString());
                            valList.Add(svcValue);
                            // Each controller is closed once its name and status are copied into
                            // the value.
                            svc.Close();
                        }
                        ResultValue svcItems = null;
                        // The group is Error if even one service is not running, matching the
                        // change to result.State inside the loop.
                        if (failedSvcCount == 0)
                        {
                            svcItems = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            svcItems = new ResultValue(ResultState.Error);
                        }

                        valList.ForEach((item) =>
                        {
                            svcItems.addValue("items", item);
                        });
                        svcItems.addValue("failedCnt", failedSvcCount);
                        // Example: 5 services with 2 not running give failedCnt 2 and startCnt 3.
                        svcItems.addValue("startCnt", svcCntls.Count - failedSvcCount);

                        result.addValue("svcInfo", svcItems);
                    }

                    // Written only when the loop found no stopped service and at least one service
                    // exists.
                    if (!servicesOk && svcCntls.Count > 0)
                    {
                        oldmessage.AppendLine("--OK: All services are running");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner handlers, such as the service lookup; the
                // report collected so far is still written below.
                log4.Error("Unknown error occured" + Environment.NewLine + ex.Message, ex);
                oldmessage.AppendLine("Unknown error occured");
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }

            // The full report replaces any earlier message on result.
            result.Message = oldmessage.ToString();
            return result;
        }


        /// <summary>
        /// Returns true when any of four HKLM keys opens: the vendor path and the product path,
        /// each in the native and Wow6432Node views. A registry exception counts as not installed.
        /// </summary>
        private bool isInstalled()
        {
            log4.Debug("Checking for installation...");
            Microsoft.Win32.RegistryKey key64 = null;
            Microsoft.Win32.RegistryKey key32 = null;
            Microsoft.Win32.RegistryKey key64a = null;
            Microsoft.Win32.RegistryKey key32a = null;
            Microsoft.Win32.RegistryKey keylocal = null;

            try
            {
                keylocal = Microsoft.Win32.Registry.LocalMachine;


                key64 = keylocal.OpenSubKey("SOFTWARE\\Data Fellows\\F-Secure", false);
                key32 = keylocal.OpenSubKey("SOFTWARE\\Wow6432Node\\Data Fellows\\F-Secure", false);
                key64a = keylocal.OpenSubKey("SOFTWARE\\F-Secure", false);
                key32a = keylocal.OpenSubKey("SOFTWARE\\Wow6432Node\\F-Secure", false);

                // OpenSubKey returns null for a key that does not exist, so all four null means no
                // trace of the product.
                if (key64 == null && key32 == null && key64a == null && key32a == null)
                {
                    log4.Debug("Not installed, all keys are empty");
                    return false;
                }

                log4.Debug("Installed, at least one key is set");
                return true;
            }
            catch (Exception ex)
            {
                log4.Debug("F-Secure registry access in getInstallation failed", ex);
                return false;
            }
            finally
            {
                //Schließen wichtig. 
                if (key64 != null)
                    key64.Close();
                if (key32 != null)
                    key32.Close();
                if (key64a != null)
                    key64a.Close();
                if (key32a != null)
                    key32a.Close();

                if (keylocal != null)
                    keylocal.Close();
            }
        }

        /// <summary>
        /// Reads InstallationRootDirectory from one key, chosen by the architecture reported by
        /// OsInformation: the Wow6432Node path on 64-bit systems, the plain path otherwise. Returns
        /// an empty string when the key or value is missing.
        /// </summary>
        private String getInstallation()
        {
            String installDIR = String.Empty;
            Microsoft.Win32.RegistryKey key = null;

            try
            {
                key = Microsoft.Win32.Registry.LocalMachine;
                // Only this one view is read, whereas isInstalled accepts any of four keys, so an
                // installation can pass isInstalled and still give an empty root here.
                if (OsInformation.Instance.Architecture == 64)
                {
                    key = key.OpenSubKey("SOFTWARE\\Wow6432Node\\Data Fellows\\F-Secure", false);
                }
                else
                {
                    key = key.OpenSubKey("SOFTWARE\\Data Fellows\\F-Secure", false);
                }

                // A missing subkey leaves key null, so this call throws and the catch keeps
                // installDIR empty; a missing value gives the empty default.
                installDIR = key.GetValue("InstallationRootDirectory", string.Empty).ToString();
            }
            catch
            {
                log4.Debug("F-Secure registry access in getInstallation failed, registrypath for polutil not found");
            }
            finally
            {
                //Schließen wichtig. 
                if (key != null)
                    key.Close();
            }
            return installDIR;
        }

        /// <summary>
        /// True only when installPath is not empty and installPath plus commonpath names an
        /// existing file; for example, a root of C:\FS checks C:\FS\common\polutil.exe.
        /// </summary>
        public bool checkPolutil(String installPath)
        {
            bool exists = false;
            String query = installPath + commonpath;
            if (string.IsNullOrEmpty(installPath) || !File.Exists(query)) //Überprüfung ob polutil.exe vorhanden ist
            {
                log4.Debug("NOT using Polutil");
                exists = false;
            }
            else
            {
                exists = true;
                log4.Debug("Using Polutil");
                
            }
            return exists;
        }

        /// <summary>
        /// Queries the F-Secure WMI namespace for one area chosen by mode ("update", "firewall" or
        /// "scan") and returns the findings by key; any other mode throws. WMI errors are logged
        /// and rethrown to the caller.
        /// </summary>
        public Dictionary<String, object> getWMIValues(string mode)
        {

            ManagementObjectSearcher searcher = null;
            if (mode.Equals("update"))
            {
                Dictionary<string, object> ret = new Dictionary<string, object>();
                try
                {
                    string value = string.Empty;
                    string value2 = string.Empty;
                    TimeSpan updateTime = TimeSpan.Zero;
                    TimeSpan updateTime2 = TimeSpan.Zero;

                    // DateTime.MinValue means "not read". It stays when no instance exists or the
                    // read fails, and then the matching keys are left out of ret.
                    DateTime lastUpdateDate = DateTime.MinValue;
                    DateTime lastUpdateDate2 = DateTime.MinValue;

                    try
                    {
                        searcher = new ManagementObjectSearcher(fsecureWMINameSpace, "SELECT * FROM AvDefinition");

                        // When there are several instances, the last one's time wins.
                        foreach (ManagementObject item in searcher.Get())
                        {
                            value = item["UpdateTime"].ToString(); //20140314111825.000000+060
                            // ManagementDateTimeConverter turns the DMTF string into a local
                            // DateTime, so the age below is measured against local DateTime.Now.
                            lastUpdateDate = ManagementDateTimeConverter.ToDateTime(value);
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("EX: Could not read UpdateTime (AvDefinition): " + ex.Message);
                        lastUpdateDate = DateTime.MinValue;
                    }

                    if (!lastUpdateDate.Equals(DateTime.MinValue))
                    {
                        // The age is a TimeSpan; for example, an update 3 days and 2 hours ago
                        // gives 3.02:00:00.
                        updateTime = DateTime.Now.Subtract(lastUpdateDate);
                        ret.Add("updAvDefDate", lastUpdateDate);
                        ret.Add("updAvDefOutdated", updateTime);
                    }

                    try
                    {
                        // The second source is read independently, so ret can end up with both
                        // date pairs, one of them, or neither.
                        searcher = new ManagementObjectSearcher(fsecureWMINameSpace, "SELECT * FROM AntiVirus");

                        foreach (ManagementObject item in searcher.Get())
                        {
                            value2 = item["AvDefinitionsUpdateTime"].ToString();
                            lastUpdateDate2 = ManagementDateTimeConverter.ToDateTime(value2);
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("EX: Could not read AvDefinitionsUpdateTime (AntiVirus): " + ex.Message);
                        lastUpdateDate2 = DateTime.MinValue;
                    }

                    if (!lastUpdateDate2.Equals(DateTime.MinValue))
                    {
                        updateTime2 = DateTime.Now.Subtract(lastUpdateDate2);
                        ret.Add("updAvDate", lastUpdateDate2);
                        ret.Add("updAvOutdated", updateTime2);
                    }

                    // Values the queries did not fill appear here as empty strings and zero spans.
                    log4.Debug("UpdateState: " + String.Format("Update Time 1: {0}, Outdated: {1}, Update Time 2: {2}, Outdated: {3},", value, updateTime, value2, updateTime2));
                }
                catch (Exception ex)
                {
                    log4.Error("Error while resolving update states! ");
                    throw ex; //WMI Problem.
                }
                finally
                {
                    // Disposes the last searcher created; the empty catch absorbs the exception
                    // when no searcher was assigned.
                    try
                    {
                        searcher.Dispose();
                        searcher = null;
                    }
                    catch
                    {
                    }
                }
                return ret;
                //Ende update
            }
            else if (mode.Equals("firewall"))
            {
                Dictionary<string, object> ret = new Dictionary<string, object>();
                //Firewall firewall
                try
                {
                    // These defaults are kept when the Firewall class has no instances; when there
                    // are several, the last one wins. All three values are stored as strings.
                    string firewallState = "-SE-Unknown";
                    string fwSecLevel = String.Empty;
                    string fwVersion = String.Empty;
                    searcher = new ManagementObjectSearcher(fsecureWMINameSpace, "SELECT * FROM Firewall");

                    foreach (ManagementObject item in searcher.Get())
                    {
                        firewallState = item["Enabled"].ToString();
                        fwSecLevel = item["SecurityLevel"].ToString();
                        fwVersion = item["Version"].ToString();
                    }

                    log4.Debug("Firewallstate: " + String.Format("Enabled: {0}, Securitylevel: {1}, Version: {2}", firewallState, fwSecLevel, fwVersion));
                    ret.Add("enabled", firewallState);
                    ret.Add("secLevel", fwSecLevel);
                    ret.Add("fwversion", fwVersion);
                }
                catch (Exception ex)
                {
                    log4.Error("Error while resolving firewall states! ");
                    throw ex; //WMI Problem.
                }
                finally
                {
                    try
                    {
                        searcher.Dispose();
                        searcher = null;
                    }
                    catch
                    {
                    }
                }


                //Ende firewall
                return ret;
            }
            else if (mode.Equals("scan"))
            {
                Dictionary<string, object> ret = new Dictionary<string, object>();
                //Scan 
                try
                {
                    // DeepGuard and RealTimeScanning are embedded objects, each read through its
                    // own Enabled property.
                    searcher = new ManagementObjectSearcher(fsecureWMINameSpace, "SELECT DeepGuard,RealTimeScanning FROM AntiVirus");

                    string deepGuardEnabled = string.Empty;
                    string realTimeScanningEnabled = string.Empty;

                    foreach (ManagementObject item in searcher.Get())
                    {
                        deepGuardEnabled = ((ManagementBaseObject)item["DeepGuard"])["Enabled"].ToString();
                        // bool.Parse throws on text other than true or false, and a second
                        // AntiVirus instance would add the same keys again and throw; both cases
                        // reach the catch and are rethrown.
                        ret.Add("deepGuardEnabled", bool.Parse(deepGuardEnabled));
                        realTimeScanningEnabled = ((ManagementBaseObject)item["RealTimeScanning"])["Enabled"].ToString();
                        ret.Add("rtsEnabled", bool.Parse(realTimeScanningEnabled));
                    }

                    log4.Debug("ScannerState: " + String.Format("Deepguard Enabled: {0}, RealtimeScan Enabled: {1}", deepGuardEnabled, realTimeScanningEnabled));
                }
                catch (Exception ex)
                {
                    log4.Error("Error while resolving scanner states! ");
                    throw ex; //WMI Problem.
                }
                finally
                {
                    try
                    {
                        searcher.Dispose();
                        searcher = null;
                    }
                    catch
                    {

                    }
                }
                //Ende scan

                return ret;
            }

            else
                throw new Exception("Mode " + mode + " not supported!");
        }

        /// <summary>
        /// Runs polutil for update, for firewall only when firewallcheck is true, and for realtime
        /// scan. Each code is wrapped in FSecureState under the key update, firewall or rts.
        /// </summary>
        public Dictionary<String, FSecureState> getPolutilData(String installPath, bool firewallcheck)
        {
            Dictionary<String, FSecureState> ret = new Dictionary<string, FSecureState>();
            String installPathPolutil = installPath + commonpath; //build full path
            // -1 means "no answer": it is what callFSecureCLI returns for unparsable output, and
            // it stays in place for an operation that is not run.
            int responseUpdate = -1;
            int responseFirewall = -1;
            int responseRts = -1;

            responseUpdate = callFSecureCLI((int)FSecureEnumerators.operation.updated, installPathPolutil);
            FSecureState sUpdate = new FSecureState(responseUpdate);
            ret.Add("update", sUpdate);

            if (firewallcheck)
            {
                responseFirewall = callFSecureCLI((int)FSecureEnumerators.operation.firewall, installPathPolutil);
                FSecureState sFirewall = new FSecureState(responseFirewall);
                ret.Add("firewall", sFirewall);
            }

            responseRts = callFSecureCLI((int)FSecureEnumerators.operation.realtimescan, installPathPolutil);
            FSecureState sRtScan = new FSecureState(responseRts);
            ret.Add("rts", sRtScan);

            log4.Debug(String.Format("Responsecodes from polutil: Update: {0}, Firewall: {1}, RTS: {2}", responseUpdate, responseFirewall, responseRts));

            if (!firewallcheck)
            {
                log4.Debug("Firewall not in use! ");
            }
            // With firewallcheck false the firewall code stays -1, so update and rts both being -1
            // is enough to return null and make the caller use WMI.
            if (responseUpdate == -1 && responseFirewall == -1 && responseRts == -1 )
            {
                log4.Debug("Everything is -1 - will return null");
                return null;
            }
            return ret;
        }

        /// <summary>
        /// Starts polutil with the argument line for processStep, reads the first output line,
        /// waits for the process to exit, and converts that line to a number. If processStep
        /// matches no operation, no arguments are set.
        /// </summary>
        public int callFSecureCLI(int processStep, String polutilpath)
        {
            ProcessStartInfo pResp = new ProcessStartInfo(polutilpath);
            pResp.CreateNoWindow = true;
            // Output redirection requires UseShellExecute to be false.
            pResp.UseShellExecute = false;
            pResp.RedirectStandardInput = true;
            pResp.RedirectStandardOutput = true;
            pResp.RedirectStandardError = true;

            switch (processStep)
            {
                case (int)FSecureEnumerators.operation.firewall:
                    pResp.Arguments = FSecureHealthFuncs.OID_FIREWALL;
                    break;
                case (int)FSecureEnumerators.operation.realtimescan:
                    pResp.Arguments = FSecureHealthFuncs.OID_REALTIMECHECK;
                    break;
                case (int)FSecureEnumerators.operation.updated:
                    pResp.Arguments = FSecureHealthFuncs.OID_UPDATED;
                    break;
            }


            Process response = new Process() { StartInfo = pResp };
            response.Start();
            // The line is read before WaitForExit, so the reply is taken while the process can
            // still write; later lines and standard error are not read.
            string resp = response.StandardOutput.ReadLine();
            response.WaitForExit();
            int resultNum = 0;
            try
            {
                // Convert.ToInt16 reads decimal text; for example, "33" becomes 33, which is 0x21
                // (activevdold). Only a FormatException is turned into -1.
                resultNum = Convert.ToInt16(resp);
            }
            catch(FormatException)
            {
                log4.Debug("Polutil: unknown Response: "+resp);
                resultNum = -1;
            }
            return resultNum;
        }

        /// <summary>
        /// Builds update, firewall, scan and license values from one FSecureWMIState object and
        /// appends the matching report sections. It sets Error for outdated definitions, missing
        /// dates, a disabled firewall (when checked), disabled DeepGuard or realtime scan, and a
        /// license below the threshold. Exceptions are sorted by their message text.
        /// </summary>
        public Result getWMIStates(Result result, bool firewallcheck, int minDaysSinceLicenseExpiration)
        {
            try
            {
                oldmessage.AppendLine("");
                oldmessage.AppendLine("F-Secure Update Check");
                oldmessage.AppendLine("-----------------------------------");
                FSecureWMIState wmiinfo = new FSecureWMIState(firewallcheck);


                ResultValue item;

                // The update item's state depends only on outdated; the per-date states below are
                // recorded separately and do not change it.
                if (wmiinfo.outdated)
                {
                    item = new ResultValue(ResultState.Error);
                    result.State = ResultState.Error;
                }
                else
                {
                    item = new ResultValue(ResultState.Ok);
                }

                // Each date block is written only when that date was obtained, so either block may
                // be missing from the report.
                if (wmiinfo.hasAvDefDate)
                {
                    if (wmiinfo.avDefDateStateError)
                    {
                        item.addValue("lastUpdateDefState", ResultState.Error);
                        oldmessage.AppendLine("--Error: Outdatet");
                    }
                    else
                    {
                        item.addValue("lastUpdateDefState", ResultState.Ok);
                        oldmessage.AppendLine("--OK: Up to date");
                    }

                    item.addValue("lastUpdateDef", wmiinfo.lastUpdateDef);
                    item.addValue("outdatedSinceDef", wmiinfo.outdatedSinceDef);
                    oldmessage.AppendLine("-----Last update: " + wmiinfo.lastUpdateDef + ", " + wmiinfo.outdatedSinceDef + " days ago");
                }

                if (wmiinfo.hasAvDate)
                {
                    if (wmiinfo.avDateStateError)
                    {
                        item.addValue("lastUpdAvState", ResultState.Error);
                        oldmessage.AppendLine("--Error: Outdated");
                    }
                    else
                    {
                        item.addValue("lastUpdAvState", ResultState.Ok);
                        oldmessage.AppendLine("--OK: Up to date");
                    }

                    item.addValue("lastUpdateAv", wmiinfo.lastUpdateAV);
                    item.addValue("outdatedSinceAv", wmiinfo.outdatedSinceAV);
                    // item is added to result only inside this branch, so when only the definition
                    // date exists its values stay off the result.
                    result.addValue("update", item);

                    oldmessage.AppendLine("-----Last update: " + wmiinfo.lastUpdateAV + ", " + wmiinfo.outdatedSinceAV + " days ago");
                }

                // Having no date from either source makes the result Error even when outdated is
                // false.
                if (!wmiinfo.hasDate)
                {
                    item.addValue("noDateAvail", ResultState.Error);
                    result.State = ResultState.Error;
                }



                //Firewall Check
                ResultValue itemFw;
                if (firewallcheck)
                {
                    oldmessage.AppendLine("");
                    oldmessage.AppendLine("F-Secure Firewall Check");
                    oldmessage.AppendLine("-----------------------------------");

                    if (wmiinfo.firewallState)
                    {
                        itemFw = new ResultValue(ResultState.Ok);
                        oldmessage.AppendLine("--OK: Firewall enabled");
                    }
                    else
                    {
                        oldmessage.AppendLine("--Error: Firewall disabled");
                        itemFw = new ResultValue(ResultState.Error);
                        result.State = ResultState.Error;
                    }
                    oldmessage.AppendLine("--Further information:");
                    oldmessage.AppendLine("----Security Level: " + wmiinfo.firewalSecLevel);
                    oldmessage.AppendLine("----Firewall Version: " + wmiinfo.firewallVersion);

                    // The firewall state is stored as a bool here, while the scan flags below are
                    // stored as text.
                    itemFw.addValue("fwEnabled", wmiinfo.firewallState);
                    itemFw.addValue("fwSecLevel", wmiinfo.firewalSecLevel);
                    itemFw.addValue("fwVersion", wmiinfo.firewallVersion);
                    result.addValue("firewall", itemFw);
                }
                else
                {
                    log4.Debug("Firewall ignored.");
                }

                oldmessage.AppendLine("");
                oldmessage.AppendLine("F-Secure Scanner Check");
                oldmessage.AppendLine("-----------------------------------");

                ResultValue itemScan;
                // The scan item is Error if either feature is off; the per-feature states below
                // show which one.
                if (!wmiinfo.deepGuardEnabled || !wmiinfo.rtScanEnabled)
                {
                    itemScan = new ResultValue(ResultState.Error);
                    result.State = ResultState.Error;
                }
                else
                {
                    itemScan = new ResultValue(ResultState.Ok);
                }


                if (wmiinfo.deepGuardEnabled)
                {
                    oldmessage.AppendLine("--OK: Deep Guard enabled");
                    itemScan.addValue("deepGuardState", ResultState.Ok);
                }
                else
                {
                    oldmessage.AppendLine("--Error: Deep Guard disabled");
                    itemScan.addValue("deepGuardState", ResultState.Error);
                }

                if (wmiinfo.rtScanEnabled)
                {

                    oldmessage.AppendLine("--OK: Realtimescan enabled");
                    itemScan.addValue("rtsState", ResultState.Ok);
                }
                else
                {
                    oldmessage.AppendLine("--Error: Realtimescan disabled");
                    itemScan.addValue("rtsState", ResultState.Error);
                }

                // bool.ToString gives "True" or "False".
                itemScan.addValue("deepGuardEnabled", wmiinfo.deepGuardEnabled.ToString());
                itemScan.addValue("rtsEnabled", wmiinfo.rtScanEnabled.ToString());

                result.addValue("scan", itemScan);

                // -1 marks missing license data, and then the whole license section is skipped.
                if (wmiinfo.licenseDaysTillExpiration != -1)
                {
                    oldmessage.AppendLine("");
                    oldmessage.AppendLine("License Overview");
                    oldmessage.AppendLine("-----------------------------------");

                    ResultValue itemLicense;
                    // The comparison is strictly less than: with the default of 20, 19 days left
                    // is Error and 20 is OK, and a negative count is Error as well.
                    if (wmiinfo.licenseDaysTillExpiration < minDaysSinceLicenseExpiration)
                    {
                        itemLicense = new ResultValue(ResultState.Error);
                        result.State = ResultState.Error;
                        oldmessage.AppendLine("--ERROR: Name " + wmiinfo.licenseName + " has " + wmiinfo.licenseDaysTillExpiration +
                                              " days left ( " + wmiinfo.licenseExpiration + " )");
                    }
                    else
                    {
                        itemLicense = new ResultValue(ResultState.Ok);
                        oldmessage.AppendLine("--OK: Name " + wmiinfo.licenseName + " has " +
                                              wmiinfo.licenseDaysTillExpiration +
                                              " days left ( " + wmiinfo.licenseExpiration + " )");
                    }
                    itemLicense.addValue("licDate", wmiinfo.licenseExpiration.ToString());
                    itemLicense.addValue("licExpirDays", wmiinfo.licenseDaysTillExpiration);
                    itemLicense.addValue("name", wmiinfo.licenseName);
                    result.addValue("licInfo", itemLicense);
                }
                else
                {
                    log4.Debug("License data not available");
                }
            }
            catch (Exception ex)
            {
                // The message text is matched in German and English wording, so either form is
                // recognized; each case adds its own result key.
                if (ex.Message.Contains("Zugriff verweigert") || ex.Message.Contains("Access denied"))
                {
                    log4.Error("Access denied, please use elevated rights", ex);
                    oldmessage.AppendLine("--Error: Not enough rights to get data. Please grant enough privileges to query WMI");
                    result.State = ResultState.Error;
                    result.addValue("responseRightsError", new ResultValue(result.State));
                }
                else if (ex.Message.Contains("Fehler beim Laden des Anbieters") || ex.Message.Contains("Provider Load Failure"))
                {
                    log4.Error("WMI Provider error, please restart WMI services: " + Environment.NewLine + ex.Message, ex);
                    oldmessage.AppendLine("--Error: Provider Load Failure. Please restart WMI services. ");
                    result.State = ResultState.Error;
                    result.addValue("responseProvError", new ResultValue(result.State));
                }
                else
                {
                    // Any other failure, including an unsupported value inside the WMI data, ends
                    // up here with a generic error key.
                    log4.Error("Unknown information from F-Secure installation: " + Environment.NewLine + ex.Message, ex);
                    oldmessage.AppendLine("--Error: Unknown information from F-Secure installation");
                    result.State = ResultState.Error;
                    result.addValue("responseError", new ResultValue(result.State));
                }
            }
            return result;
        }

    }
}
