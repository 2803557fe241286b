/*
 * Runs the scanner executable with a command taken from the job payload, waits up to twenty
 * minutes and uploads its result file through the patch manager. The constructor reads the
 * requirements and the command. doExecute sends SCAN_START, checks requirements, logs Windows
 * Update registry settings and starts the process. On exit code 0 it reads a JSON file for Windows
 * scans or a Base64-encoded binary file for third-party scans. Failures at each stage send
 * SCAN_FINISH with false and return false, while success depends on the upload.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using QuaneVex.PatchManagement.Progress;
using QuaneVex.Utilities;
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace QuaneVex.PatchManagement.Jobs
{
    /// <summary>
    /// Runs welrato.exe with the payload command and uploads its result file for either a Windows or a
    /// third-party scan.
    /// </summary>
    class ScanJob : Job
    {
        public enum scanJobType { SCAN_WINDOWS, SCAN_THIRD_PARTY};

        private static readonly ILog log4 = LogManager.GetLogger(typeof(ScanJob));
        /// <summary>
        /// Milliseconds passed to WaitForExit.
        /// </summary>
        private int maxWaitForExit;
        /// <summary>
        /// May be null when the payload has no meta.cmd.
        /// </summary>
        private string command;
        RequirementsChecker requirementsChecker;
        /// <summary>
        /// Selects which result file is read and which upload target is used after a successful
        /// run.
        /// </summary>
        scanJobType jobType;

        public ScanJob(JObject json, IPatchManager manager, scanJobType jobType) : base(json, manager)
        {
            log4.InfoFormat("Created scan job with the id {0}", JobId);
            this.requirementsChecker = new RequirementsChecker(this, manager);
            // Requirements come from the payload's required element and are checked at the start
            // of doExecute, not here.
            requirementsChecker.parseRequirements(json?["required"]);
            this.jobType = jobType;
            try
            {
                // 1200000 ms is the 20-minute wait for welrato to exit.
                maxWaitForExit = 1200000;
            }
            catch (Exception e)
            {
                log4.Error("could not determine max wait for time", e);
                maxWaitForExit = 1200000;
            }
            command = json?["meta"]?["cmd"]?.Value<string>();
            // Placeholders such as {downloadPath} in the command are expanded to local folders
            // before the process starts.
            command = replaceCommonPaths(command);
        }

        /// <summary>
        /// Debug-only dump of four HKLM keys covering Windows Update policy and power settings,
        /// written before each scan so the log shows the state the scan ran under.
        /// </summary>
        private void logWindowsUpdateSettings()
        {
            log4.Debug("These are the current Windows Update settings:");
            printRegKey(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings");
            printRegKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate");
            printRegKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU");
            printRegKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power");
        }

        /// <summary>
        /// Opens the key read-only; a missing key logs only its header line, and each value is read
        /// in its own try so one unreadable value does not stop the rest.
        /// </summary>
        private static void printRegKey(string keyName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, false))
            {
                log4.DebugFormat("  Key: HKEY_LOCAL_MACHINE\\{0}", keyName);
                if (key == null)
                {
                    return;
                }
                foreach (string valueKeyName in key.GetValueNames())
                {
                    try
                    {
                        log4.DebugFormat("    {0}: {1}", valueKeyName, key.GetValue(valueKeyName));
                    }
                    catch (Exception e)
                    {
                        log4.Error("Could not read value for: " + valueKeyName, e);
                    }
                }
            }
        }

        protected override bool doExecute()
        {
            bool success = false;
            // The start timestamp is taken from the local clock in milliseconds.
            Manager.sendProgress(this, ProgressType.SCAN_START, true, null, new { timestamp = DateTools.getMilliseconds(DateTime.Now, false) });

            // Unmet requirements end the job before welrato is started, reporting a failed scan
            // finish.
            if (!requirementsChecker.check())
            {
                Manager.sendProgress(this, ProgressType.SCAN_FINISH, false);
                log4.Warn("Job requirements not met");
                return false;
            }
            logWindowsUpdateSettings();

            log4.DebugFormat("Starting welrato with: {0}", command);
            Process welratoProcess = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(PathTools.getWelratoPath(), "welrato.exe"),
                Arguments = command,
                CreateNoWindow = true,
                WorkingDirectory = PathTools.getWelratoPath()
            });
            // On timeout the welrato process is not killed; only failure is reported.
            if (!welratoProcess.WaitForExit(maxWaitForExit))
            {
                Manager.sendProgress(this, ProgressType.SCAN_FINISH, false, "timeout");
                // With 1200000 ms this logs 1200 seconds.
                log4.ErrorFormat("welrato did not finish within {0} seconds", maxWaitForExit / 1000);
                return false;
            }
            int exitCode = welratoProcess.ExitCode;
            if (exitCode == 0)
            {
                // SCAN_PROGRESS is sent before the result is read; on success this method sends no
                // SCAN_FINISH, and success becomes the upload's return value.
                Manager.sendProgress(this, ProgressType.SCAN_PROGRESS, true, null, new { });
                log4.Info("welrato exited successfully");
                string result = String.Empty;
                string target = String.Empty;
                string errorMsg = String.Empty;

                // Exactly one of the two blocks runs, as jobType holds one value, and success
                // stays false when the result file is missing.
                if (jobType == scanJobType.SCAN_WINDOWS)
                {
                    // The file name carries the job id, e.g. JobId 42 gives Patch[42].json in the
                    // scanner folder.
                    string jsonPath = ("Patch[{jobid}].json").FormatWith(new
                    {
                        jobid = JobId
                    });
                    // The braces in the target are not filled here; the string goes to uploadState
                    // as written.
                    target = @"/{containerId}/job/{jobId}/scanWindows";
                    errorMsg = "Cannot find windows update scan result";
                    jsonPath = Path.Combine(PathTools.getWelratoPath(), jsonPath);
                    if (File.Exists(jsonPath))
                    {
                        result = File.ReadAllText(jsonPath);
                        // The file is parsed and uploaded as a JSON object, unlike the third-party
                        // result, which is sent as a string.
                        JObject json = JObject.Parse(result);
                        log4.DebugFormat("Windows patch scan result: {0}", result);
                        success = Manager.uploadState(this, json, target);
                    }
                    else
                    {
                        log4.ErrorFormat("{0} {1}", errorMsg, jsonPath);
                        Manager.sendProgress(this, ProgressType.SCAN_FINISH, false, null, new { errorCode = "SCAN_RESULT_MISSING" });
                    }
                }
                if (jobType == scanJobType.SCAN_THIRD_PARTY)
                {
                    string resultPath = ("Job[{jobid}].result").FormatWith(new
                    {
                        jobid = JobId
                    });
                    target = @"/{containerId}/job/{jobId}/scanThirdParty";
                    errorMsg = "Cannot find software patch scan result";

                    resultPath = Path.Combine(PathTools.getWelratoPath(), resultPath);
                    if (File.Exists(resultPath))
                    {
                        // Raw bytes are Base64-encoded, e.g. a 3-byte file becomes 4 characters,
                        // so any binary format survives the string upload.
                        result = Convert.ToBase64String(File.ReadAllBytes(resultPath));
                        log4.DebugFormat("Thirdparty scan result: {0}", result);
                        success = Manager.uploadState(this, result, target);
                    }
                    else
                    {
                        log4.ErrorFormat("{0} {1}", errorMsg, resultPath);
                        Manager.sendProgress(this, ProgressType.SCAN_FINISH, false, null, new { errorCode = "SCAN_RESULT_MISSING" });
                    }
                }

            }
            else
            {
                // On exit code 104 the job waits 10 seconds, then kills any welraTo processes still
                // running before reporting failure.
                if (exitCode == 104)
                {
                    // The job thread blocks for the full 10 seconds before looking for leftover
                    // processes.
                    Thread.Sleep(10000);
                    Process[] welratoProcesses = Process.GetProcessesByName("welraTo");

                    foreach (Process process in welratoProcesses)
                    {
                        // A failed kill is logged and the loop moves on to the next process.
                        try
                        {
                            process.Kill();
                            Console.WriteLine(string.Format("Welrato process {0} killed.", process.Id));
                        }
                        catch (Exception e)
                        {
                            log4.ErrorFormat("Error killing welrato process {0}: {1}", process.Id, e.Message);
                        }
                    }
                }

                // Every non-zero exit code reports WELRATO_FAILED together with the code.
                Manager.sendProgress(this, ProgressType.SCAN_FINISH, false, null, new { errorCode = "WELRATO_FAILED", welratoExitCode = exitCode });
                log4.ErrorFormat("welrato exit code: {0}", exitCode);
                return false;
            }
            // True only when the upload for the selected scan type returned true.
            return success;
        }


    }
}
