/*
 * Checks that a management agent is present on this machine, installs it if missing, and reports
 * its version, registration token and services into a Result plus a text report.
 * getTerraManagementInstallStatus drives the work. If the agent service is absent, it matches the
 * BIOS serial number against TerraInfo and then either notes a running setup or downloads and runs
 * the installer. Only while the result state is still UNKNOWN does it go on to read registry
 * product data and the two service states. Each step downgrades the shared Result to ERROR on
 * failure, and the StringBuilder report becomes the result's Message.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.Agents.Helpers.Terra;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.TerraManagementAgent
{
    internal class TerraManagementAgentFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraManagementAgent));
        private readonly String SETUP_URL = "https://downloads.terracloud.de/technicalcenter/servermanager/TERRA%20Management%20Agent.exe";
        private readonly String REG_KEY = @"SOFTWARE\WortmannAG\TERRAManagement\Agent";

        /// <summary>
        /// The installer is told to write its log to this file in the data folder, and each run
        /// writes to the same path.
        /// </summary>
        private string setupLog = Path.Combine(PathTools.getDataFolder(), "TerraSetup.log");

        /// <summary>
        /// Uses UNKNOWN as the state meaning no error so far; each failure sets ERROR, and the
        /// later blocks check that state.
        /// </summary>
        public Result getTerraManagementInstallStatus(string apiKey, string group, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("TERRA Management Agent Overview");
            sb.AppendLine("---------------------------------------------");

            try
            {
                // A failed service lookup counts as not installed, so this branch also runs
                // whenever the check itself throws.
                if (!isProductInstalled())
                {
                    bool isTerraDevice = false;
                    TerraInfo info = new TerraInfo();
                    try
                    {
                        // If the serial lookup or detection throws, isTerraDevice stays false and
                        // the device is reported as not detected.
                        info.detectInfos(getSerialNumber());
                        isTerraDevice = info.Detected;
                    }
                    catch (Exception)
                    {
                    }

                    if (isTerraDevice)
                    {
                        // A running setup is reported as OK without changing the state, so the
                        // product and service checks below still run during installation.
                        if (IsSetupRunning("TERRA Management Agent"))
                        {
                            result.addValue("setupInProg", new ResultValue(ResultState.OK));

                            sb.AppendLine("--INFO: Installation currently in progress!");
                        }
                        else
                        {
                            // A return of 0 leaves the state UNKNOWN, so the checks below run
                            // right after a successful install; -1 comes from installTerraAgent's
                            // own failures and any other value from the installer's exit code.
                            int success = installTerraAgent(apiKey, group);
                            if (success != 0)
                            {
                                ResultValue errVal = new ResultValue(ResultState.ERROR);
                                errVal.addValue("code", success);


                                result.addValue("installErr", errVal);

                                sb.AppendLine("----ERROR: Installation failed with exit code: " + success);

                                result.State = ResultState.ERROR;
                            }
                        }
                    }
                    else
                    {
                        result.addValue("noTerra", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;

                        sb.AppendLine("---ERROR: No Terra system detected!");
                    }
                }


                // This is skipped after no device was found or an install failed, because both set
                // ERROR.
                if (result.State == ResultState.UNKNOWN)
                {
                    ResultValue productInfoVal = new ResultValue(ResultState.OK);

                    ProductInfo prodInfo = getProductInfo();
                    sb.AppendLine("-----Version: " + prodInfo.Version);
                    productInfoVal.addValue("vers", prodInfo.Version);

                    // A missing token marks the whole result as ERROR; a found token stores
                    // regState UNKNOWN rather than OK, which keeps the overall state unchanged.
                    if (!prodInfo.HasTokenSet)
                    {
                        result.State = ResultState.ERROR;
                        sb.AppendLine("-----ERROR: Registration token not found!");

                        productInfoVal.addValue("regState", ResultState.ERROR);
                        productInfoVal.addValue("isReg", 0);
                    }
                    else
                    {
                        sb.AppendLine("-----OK: Registration token found!");

                        productInfoVal.addValue("regState", ResultState.UNKNOWN);
                        productInfoVal.addValue("isReg", 1);
                    }

                    result.addValue("productInfo", productInfoVal);

                    sb.AppendLine("");
                    sb.AppendLine("Service Overview");
                    sb.AppendLine("--------------------------------------------");

                    try
                    {
                        List<ServiceController> svcs = new List<ServiceController>();
                        // The two display names are passed to Services.getAutomaticServices, and
                        // the loop below reports whatever list comes back.
                        svcs = Services.getAutomaticServices(new List<string> { "TERRA Management Service", "TERRA Management Agent Updater Service" }, true);

                        List<ResultValue> svcItems = new List<ResultValue>();
                        int startedCount = 0;

                        foreach (ServiceController servi in svcs)
                        {
                            ResultValue svc = null;
                            // Any status other than Running, including StartPending, counts as an
                            // error for that service and for the whole result.
                            if (servi.Status != ServiceControllerStatus.Running)
                            {
                                result.State = ResultState.ERROR;
                                svc = new ResultValue(ResultState.ERROR);

                                sb.AppendLine("-ERROR: " + servi.DisplayName + " has a bad state " + servi.Status.ToString());
                            }
                            else
                            {
                                startedCount++;
                                svc = new ResultValue(ResultState.UNKNOWN);

                                sb.AppendLine("-OK: " + servi.DisplayName + " has state " + servi.Status.ToString());
                            }

                            svc.addValue("dispName", servi.DisplayName);
                            svc.addValue("svcName", servi.ServiceName);
                            svc.addValue("svcState", servi.Status.ToString());

                            svcItems.Add(svc);
                        }

                        // With no services returned, no svcInfo value is added and the state is
                        // left as it was; for example, two services with one stopped give startCnt
                        // 1 and ERROR.
                        if (svcs.Count > 0)
                        {
                            ResultValue svcOVVal = null;
                            if (startedCount != svcItems.Count)
                            {
                                result.State = ResultState.ERROR;
                                svcOVVal = new ResultValue(ResultState.ERROR);
                            }
                            else
                                svcOVVal = new ResultValue(ResultState.UNKNOWN);

                            svcOVVal.addValue("startCnt", startedCount);

                            // Each service's ResultValue is added under the same "items" key, one
                            // call per service.
                            svcItems.ForEach(item =>
                            {
                                svcOVVal.addValue("items", item);
                            });

                            result.addValue("svcInfo", svcOVVal);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("TerraManagementAgent funcs", ex);
                result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                result.Message = "Unknown error occured during the execution of our Terra Management Agent check!";
                result.State = ResultState.ERROR;
            }

            // Assigned last, so it replaces the message set in the catch above, and the caller
            // always receives the text report.
            result.Message = sb.ToString();

            return result;
        }

        /// <summary>
        /// Returns -1 when an argument is rejected, the download does not arrive, or any step
        /// throws; otherwise it returns the installer's exit code.
        /// </summary>
        private int installTerraAgent(string apiKey, string group)
        {
            int exitCode = -1;

            try
            {
                // A quote or whitespace inside the token or group would break the quoted argument
                // string built below, so such values stop the install before any download.
                if (!isSafeArgument(apiKey) || !isSafeArgument(group))
                {
                    log4.Debug("Setup arguments contain invalid characters!");
                    return exitCode;
                }

                ManualResetEvent wait = new ManualResetEvent(false);

                string percentage = null;
                string dataFolder = PathTools.getDataFolder();
                string fullDownload = Path.Combine(dataFolder, "Terra Management Agent.exe");
                // Deleting an older copy first means the File.Exists check after the wait reflects
                // only this download.
                if (File.Exists(fullDownload))
                {
                    File.Delete(fullDownload);
                }
                // Both the success and the failure callback set the event, so WaitOne below
                // returns in either case; a failed copy still sets it and leaves the file missing.
                FileDownload.Instance.download(SETUP_URL, new TimeSpan(1, 0, 0, 0), delegate (string file)
                {
                    try
                    {
                        File.Copy(file, fullDownload, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("TerraMan copy setup", ex);
                    }
                    wait.Set();
                }, delegate (Exception ex)
                {
                    log4.Debug("TerraMan download failed", ex);
                    wait.Set();
                }, null, percentage);
                wait.WaitOne();
                if (!File.Exists(fullDownload))
                {
                    log4.Debug("File does not exist, locally!");
                }
                else
                {
                    using (Process process = new Process())
                    {
                        // With apiKey "abc" and no group, this yields /silent "/v /quiet
                        // /norestart TCTOKEN=abc /log "<data folder>\TerraSetup.log"", where the
                        // inner quotes around the log path sit inside the outer quoted string.
                        String cmd = "/silent \"/v /quiet /norestart TCTOKEN=" + apiKey + " /log \"" + setupLog + "\"\"";
                        if(!String.IsNullOrEmpty(group))
                        {
                            cmd = "/silent \"/v /quiet /norestart TCTOKEN=" + apiKey + " WORKNAME=" + group + " /log \"" + setupLog + "\"\"";
                        }

                        // The token is masked in the logged command, while the real command keeps
                        // it.
                        log4.Debug("Cmd called: " + cmd.Replace("TCTOKEN=" + apiKey, "TCTOKEN=***"));

                        ProcessStartInfo startInfo = new ProcessStartInfo(fullDownload, cmd);
                        startInfo.UseShellExecute = false;
                        startInfo.CreateNoWindow = true;
                        process.StartInfo = startInfo;
                        process.StartInfo.WorkingDirectory = dataFolder;
                        process.Start();
                        // Blocks until the installer exits, so the caller receives its final exit
                        // code.
                        process.WaitForExit();
                        exitCode = process.ExitCode;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("TerraManagement Agent, installError", ex);
            }

            return exitCode;
        }

        /// <summary>
        /// Null or empty values pass; the group is then left off the command and an empty token is
        /// caught earlier by no_arguments.
        /// </summary>
        private bool isSafeArgument(string value)
        {
            return string.IsNullOrEmpty(value) || value.IndexOfAny(new char[] { '"', ' ', '\t', '\r', '\n' }) < 0;
        }

        /// <summary>
        /// GetProcessesByName matches process names without the ".exe" extension, so the name
        /// passed must equal the setup's process name; any exception is logged and treated as not
        /// running.
        /// </summary>
        private bool IsSetupRunning(string fileName)
        {
            bool retVal = false;

            try
            {
                retVal = Process.GetProcessesByName(fileName).Length != 0;
            }
            catch (Exception ex)
            {
                log4.Debug("Check if setup is running failed", ex);
            }

            return retVal;
        }

        private bool isProductInstalled()
        {
            bool isInstalled = false;

            try
            {
                // Only the presence of a service named "AgentService" is checked, not its state.
                isInstalled = Services.IsServiceInstalled("AgentService");
            }
            catch (Exception)
            {
            }

            return isInstalled;
        }

        /// <summary>
        /// Any failure, including an absent registry key, is logged and leaves the defaults: an
        /// empty version and HasTokenSet false.
        /// </summary>
        private ProductInfo getProductInfo()
        {
            ProductInfo pi = new ProductInfo();

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY))
                {
                    // If the registry has no ClientDataDir value, the fixed default install folder
                    // is used; if wagagent.exe is not there, the version stays empty.
                    string terraManIns = key.GetValue("ClientDataDir", @"C:\Program Files (x86)\WortmannAG\TERRAManagementAgent").ToString();
                    string terraManPath = Path.Combine(terraManIns, "wagagent.exe");
                    if (File.Exists(terraManPath))
                    {
                        FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(terraManPath);
                        pi.Version = fileVersion.FileVersion;
                    }
                    // A missing value falls back to the empty-string default and so counts as no
                    // token.
                    var tcToken = key.GetValue("TC_Token", string.Empty);

                    if (string.IsNullOrEmpty(tcToken.ToString()))
                    {
                        pi.HasTokenSet = false;
                    }
                    else
                    {
                        pi.HasTokenSet = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Failed to receive product information", ex);
            }

            return pi;
        }

        /// <summary>
        /// When several Win32_BIOS instances are returned, the last one's serial wins; an empty
        /// string comes back if the query fails.
        /// </summary>
        private string getSerialNumber()
        {
            string sNum = string.Empty;
            try
            {
                WMI wmi = new WMI("cimv2");
                System.Management.ManagementObjectCollection collection = wmi.query("select * from Win32_BIOS");
                foreach (System.Management.ManagementObject bios in collection)
                {
                    sNum = bios["SerialNumber"].ToString();
                    bios.Dispose();
                }
                collection.Dispose();
            }
            catch (Exception)
            {

            }

            return sNum;
        }
    }

    /// <summary>
    /// Holds the values getProductInfo reads, with defaults that describe a product with no known
    /// version and no token.
    /// </summary>
    internal class ProductInfo
    {
        string version = string.Empty;
        private bool hasTokenSet;

        public string Version { get => version; set => version = value; }
        public bool HasTokenSet { get => hasTokenSet; set => hasTokenSet = value; }
    }

}
