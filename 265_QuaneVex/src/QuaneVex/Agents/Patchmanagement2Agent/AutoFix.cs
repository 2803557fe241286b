/*
 * Writes an embedded PowerShell repair script to disk, runs it for a chosen mode, and reports
 * whether it is still running or has finished. execute copies the embedded resource to the
 * service's scripts folder as SU_AutoFix.ps1 and starts PowerShell hidden with the mode as a
 * switch, without waiting for it to end. isScriptRunning finds that script in the command lines of
 * running powershell processes. scriptSuccessfullyRun reads a per-mode log file for a fixed
 * completion marker. The mode given to the constructor is shared by the log file name and the
 * script switch, and exceptions are logged at debug level and end as false or no action.
 */
using log4net;
using QuaneVex.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;

namespace QuaneVex.Agents.Patchmanagement2Agent
{
    public class AutoFix
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(QuaneVex.Agents.Patchmanagement2Agent.PatchManagement2Agent));
        /// <summary>
        /// Mode used in both the log file name and the script switch; execute only accepts "Full",
        /// "Windows" or "ThirdParty", but any value goes into the log path.
        /// </summary>
        private string type = "Full";

        public AutoFix(string type)
        {
            this.type = type;
        }
        /// <summary>
        /// The match is a substring test, so the SU_AutoFix.ps1 written by execute matches
        /// "AutoFix.ps1"; if a lookup throws, the loop stops and the result found so far is
        /// returned.
        /// </summary>
        public bool isScriptRunning()
        {
            bool isRunning = false;
            try
            {
                foreach (var process in Process.GetProcessesByName("powershell"))
                {
                    string cmdLine = GetCommandLine(process);
                    if (!String.IsNullOrEmpty(cmdLine) && cmdLine.Contains("AutoFix.ps1"))
                    {
                        isRunning = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Could not detect scripts running", ex);
            }
            return isRunning;
        }

        public bool scriptSuccessfullyRun()
        {
            // A negative day count skips the age check, so any existing log holding the marker
            // counts as success.
            return scriptSuccessfullyRun(-1);
        }

        /// <summary>
        /// Example with days = 7: a log last written 3 days ago is searched for the marker, while
        /// one written 10 days ago is deleted and false is returned so a new run can start.
        /// </summary>
        public bool scriptSuccessfullyRun(int days)
        {
            bool success = false;
            try
            {
                string autofixLog = @"C:\ProgramData\QuaneVex3\logs\SmartUpdatesFix_" + type + ".log";
                if (File.Exists(autofixLog))
                {
                    if (days > 0)
                    {
                        if (File.GetLastWriteTime(autofixLog) > DateTime.Now.AddDays(-days))
                        {
                            log4.Debug("Last AutoFix execution is newer than " + days + " days, so check for successfull execution it.");
                            string autofixText = FileTools.ReadAllText(autofixLog);
                            if (autofixText.Contains("SmartUpdatesFix V1.4 Script finished"))
                            {
                                log4.Debug("Found success full autofix execution!");
                                success = true;
                            }
                        }
                        else
                        {
                            //lets try to delete the old log file, and try to start a new fix process
                            try
                            {
                                log4.Debug("Last AutoFix execution is older than " + days + " days, so delete the log file, and start a new execution");
                                // A failed delete is ignored and the result stays false.
                                File.Delete(autofixLog);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                    else
                    {
                        //now just check any result
                        string autofixText = FileTools.ReadAllText(autofixLog);
                        if (autofixText.Contains("SmartUpdatesFix V1.4 Script finished"))
                        {
                            log4.Debug("Found success full autofix execution!");
                            success = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Could not detect scripts running", ex);
            }
            return success;
        }

        /// <summary>
        /// Returns null when WMI has no row or no CommandLine for the id; SingleOrDefault throws if
        /// more than one row comes back.
        /// </summary>
        private string GetCommandLine(Process process)
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"))
            using (var collection = searcher.Get())
            {
                return collection.Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"]?.ToString();
            }
        }
        public void execute()
        {
            try
            {
                // Any other mode is only logged and nothing is started.
                if (type == "Full" || type == "Windows" || type == "ThirdParty")
                {
                    // now we start the script with the type parameter in powershell
                    var ruleBytes = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().
                        GetManifestResourceStream("QuaneVex.Agents.Patchmanagement2Agent.AutoFix.ps1"));
                    var path = Path.Combine(PathTools.getServicePath("scripts"), "SU_AutoFix.ps1");
                    // Overwrites any earlier copy each time.
                    System.IO.File.WriteAllBytes(path, ruleBytes);
                    log4.Debug("written script to disk!");
                    // For mode "Windows" this gives: -executionpolicy bypass -inputformat none
                    // -file "<path>" -Windows.
                    string arguments = "-executionpolicy bypass -inputformat none -file \"" + path + "\" -" + type;
                    Process p = new Process();
                    p.StartInfo = new ProcessStartInfo("Powershell.exe", arguments);
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    // The process is not awaited; completion is judged later through
                    // isScriptRunning and the log file.
                    p.Start();
                    log4.Debug("started process for AutoFix with ID: " + p.Id);


                }
                else
                {
                    log4.Debug("AutoFix, invalid option: " + type);
                }

            }
            catch (Exception ex)
            {
                log4.Debug("AutoFix failed", ex);
            }
        }
    }
}
