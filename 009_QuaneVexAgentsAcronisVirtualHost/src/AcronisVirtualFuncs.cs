/*
 * Runs the backup tool's command-line client to list virtual machines, then turns that list into a
 * monitoring Result with a state, per-VM values and a readable message. getCLIPath finds the
 * client's executable through the registry, and isInstalled and both check methods rely on it.
 * getVMs builds the command line, escaping each quoted value with escapeArgument, then captures
 * the output and parses it into VMData rows. getAcronisVirtualBackupInfo compares those rows with
 * the selected VM names, while checkRequirements only reports the installation and the missing
 * settings. No state is kept between calls; each check writes into the Result it is given and
 * returns that same object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agents.Helpers.OCC;
using Microsoft.Win32;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.AcronisVirtualHostAgent
{
    public class AcronisVirtualFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AcronisVirtualHostAgent));

        /// <summary>
        /// Runs the full check when settings exist and returns the same Result it was given, with
        /// Message set to the collected text. The VM part only runs while result.State is still Ok
        /// after the CLI lookup, so a Result passed in with another state gets just the header and
        /// whatever the lookup added.
        /// </summary>
        public Result getAcronisVirtualBackupInfo(string vmsRaw, Boolean useAMS, string host, string username, string password, bool ignoreWarnings, Result result)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Acronis Backup Virtual Host");
            sb.AppendLine("-----------------------------------------------");

            string cliPath = string.Empty;
            try
            {
                cliPath = this.getCLIPath();
                // An empty path means there is no registry entry or no file at the stored path;
                // the check is marked Critical here, and the state test below then skips the VM
                // step.
                if (string.IsNullOrEmpty(cliPath))
                {
                    result.State = ResultState.Critical;
                    sb.AppendLine("--ERROR: Acronis is not installed (or the required CLI is missing)");
                    result.addValue("noAcro", new ResultValue(ResultState.Critical));
                }
            }
            catch (Exception e0)
            {
                log4.Debug("Acronis Virtual Host, execute, install check", e0);
                sb.AppendLine("An unknown error occured during the initialisation of our Acronis Backup Virtual Host check!");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // Acts as the gate: a failed lookup above has already set Critical, so getVMs is not
            // started without a CLI path.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    List<string> vmsToCheck = OCCRemoteListParser.parseRemoteList(vmsRaw);
                    // getVMs swallows its own errors and returns an empty list, so a failed CLI
                    // run or output without the success message ends in the 'noVMs' branch rather
                    // than in the catch below.
                    List<VMData> vms = this.getVMs(cliPath, useAMS, host, username, password);
                    if (vms.Count == 0)
                    {
                        result.State = ResultState.Critical;
                        sb.AppendLine("---ERROR: No vms found! Please re-check all your entered settings");
                        result.addValue("noVMs", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        // found_names collects each distinct VM name the CLI reports and is used
                        // afterwards to find missing and ignored selections; occResultValues gets
                        // one value per reported row whose name is selected, even if a name
                        // repeats.
                        List<string> found_names = new List<string>();
                        List<ResultValue> occResultValues = new List<ResultValue>();
                        int succ_count = 0;
                        foreach (VMData vm in vms)
                        {
                            if (!found_names.Contains(vm.Name))
                            {
                                found_names.Add(vm.Name);
                            }
                            if (vmsToCheck.Contains(vm.Name))
                            {
                                ResultValue occResultValue = null;
                                // Only the exact string "ok" counts as success. A "warning" row
                                // becomes a Warning value only when ignoreWarnings is true, and
                                // then leaves result.State unchanged; every other state, including
                                // "warning" without ignoreWarnings, sets the whole result
                                // Critical.
                                if (vm.BackupState != "ok")
                                {
                                    if (vm.BackupState == "warning" & ignoreWarnings)
                                    {
                                        occResultValue = new ResultValue(ResultState.Warning);
                                        sb.AppendLine("--INFO: VM " + vm.Name + "(" + vm.IP + ") is in state: " + vm.BackupState);
                                    }
                                    else
                                    {
                                        result.State = ResultState.Critical;
                                        occResultValue = new ResultValue(ResultState.Critical);
                                        sb.AppendLine("--ERROR: VM " + vm.Name + "(" + vm.IP + ") is in state: " + vm.BackupState);
                                    }

                                }
                                else
                                {
                                    ++succ_count;
                                    occResultValue = new ResultValue(ResultState.Ok);
                                    sb.AppendLine("--OK: VM " + vm.Name + "(" + vm.IP + ") is in state: " + vm.BackupState);
                                }
                                // The execution state is only reported and stored; it does not
                                // affect any state.
                                sb.AppendLine("-----INFO: VM-State is " + vm.ExecutionState);
                                sb.AppendLine();
                                occResultValue.addValue("bkupState", vm.BackupState);
                                occResultValue.addValue("vmState", vm.ExecutionState);
                                occResultValue.addValue("name", vm.Name);
                                occResultValue.addValue("ip", vm.IP);
                                occResultValues.Add(occResultValue);
                            }
                        }

                        // The 'vms' summary is Ok only if every selected row was "ok". Example:
                        // three selected rows, two "ok" and one "warning" with ignoreWarnings on,
                        // give succ_count 2 against 3 values, so 'vms' is Critical even though
                        // result.State stays Ok.
                        if (occResultValues.Count > 0)
                        {
                            ResultValue vmsOVVal = null;
                            if (succ_count == occResultValues.Count)
                            {
                                vmsOVVal = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                vmsOVVal = new ResultValue(ResultState.Critical);
                            }
                            vmsOVVal.addValue("SuccCnt", succ_count);

                            // Each per-VM value is added under the key 'items', in the order the
                            // CLI printed the rows.
                            occResultValues.ForEach(item =>
                            {
                                vmsOVVal.addValue("items", item);
                            });

                            result.addValue("vms", vmsOVVal);
                        }

                        StringBuilder missedJobsSB = new StringBuilder();
                        StringBuilder ignJobsSB = new StringBuilder();

                        //find missing vms
                        foreach (string expected_job in vmsToCheck)
                        {
                            if (!found_names.Contains(expected_job))
                            {
                                missedJobsSB.AppendLine("-----------VM: " + expected_job);
                                result.State = ResultState.Critical;
                                ResultValue missJobInfoState = new ResultValue(ResultState.Critical);
                                missJobInfoState.addValue("name", expected_job);
                                result.addValue("missJobInfo", missJobInfoState);
                            }
                        }

                        if (!string.IsNullOrEmpty(missedJobsSB.ToString()))
                        {
                            sb.AppendLine("");
                            sb.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");
                            sb.AppendLine(missedJobsSB.ToString());
                        }

                        //find ignored jobs
                        foreach (string foundJob in found_names)
                        {
                            if (!vmsToCheck.Contains(foundJob))
                            {
                                ignJobsSB.AppendLine("-----------Job: " + foundJob);
                                ResultValue ignJobInfoState = new ResultValue(ResultState.Warning);
                                ignJobInfoState.addValue("name", foundJob);
                                result.addValue("ignJobInfo", ignJobInfoState);
                            }
                        }

                        if (!string.IsNullOrEmpty(ignJobsSB.ToString()))
                        {
                            sb.AppendLine("");
                            sb.AppendLine("--------ignored jobs: ");
                            sb.AppendLine(ignJobsSB.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Debug("Acronis Virtual Host, execute, logic", e);
                    sb.AppendLine("An unknown error occured during the execution of our Acronis Backup Virtual Host check!");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
            }

            result.Message = sb.ToString();

            return result;
        }

        /// <summary>
        /// Used when the required settings are absent. The result and 'paramState' are always
        /// Critical, whatever the installation state; only 'installState' and 'notInstalled'
        /// reflect the CLI lookup. If anything throws, the message keeps the lines added so far.
        /// </summary>
        public Result checkRequirements(Result result)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Acronis Backup Virtual Host (Requirement Check)");
            sb.AppendLine("-----------------------------------------------");

            try
            {
                // The requirement summary value itself is Warning; the severity of each part is
                // carried in its own entries.
                ResultValue reqInfoVal = new ResultValue(ResultState.Warning);

                result.State = ResultState.Critical;

                if (!this.isInstalled())
                {
                    //installation is missing
                    reqInfoVal.addValue("installState", ResultState.Critical);
                    sb.AppendLine("--ERROR: Acronis is not installed (or the required CLI is missing)");
                    reqInfoVal.addValue("notInstalled", 1);
                }
                else
                {
                    //installation is fine
                    reqInfoVal.addValue("installState", ResultState.Ok);
                    sb.AppendLine("--OK: Acronis is installed and the required CLI has been found!");
                }

                sb.AppendLine();
                sb.AppendLine("Settings");
                sb.AppendLine("----------------------");
                sb.AppendLine("--ERROR: Please fill out at least the following settings: ");
                sb.AppendLine("------------1) use AMS");
                sb.AppendLine("------------2) VMs");
                reqInfoVal.addValue("paramState", ResultState.Critical);

                result.addValue("reqInfo", reqInfoVal);
            }
            catch (Exception)
            {
                //do nothing
            }

            result.Message = sb.ToString();

            return result;
        }

        /// <summary>
        /// True only when getCLIPath returns a non-empty path, which already includes its check
        /// that the file exists.
        /// </summary>
        public bool isInstalled()
        {
            bool installed = false;
            try
            {
                if (!String.IsNullOrEmpty(this.getCLIPath()))
                {
                    installed = true;
                }
                else
                {
                    installed = false;
                }
            }
            catch (Exception) { }
            return installed;
        }

        /// <summary>
        /// Runs the CLI synchronously and returns one VMData per data line. It returns an empty
        /// list when the process fails or when the output lacks the English or German success
        /// message. Any exception is swallowed here, so callers only ever see the list.
        /// </summary>
        public List<VMData> getVMs(string cliPath, bool useAMS, string host, string username, string password)
        {
            List<VMData> vms = new List<VMData>();
            try
            {
                string content = string.Empty;
                Process p = null;
                try
                {
                    // Raw output gives tab-separated rows. Options are appended only when set, and
                    // credentials need both username and password or neither is passed. Example:
                    // host "srv1", no credentials and useAMS true give list vms --output=raw
                    // --host="srv1" --service=ams.
                    string argument = @"list vms --output=raw";
                    if (!String.IsNullOrEmpty(host))
                        argument += " --host=\"" + escapeArgument(host) + "\"";
                    if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
                        argument += " --credentials=\"" + escapeArgument(username) + "\",\"" + escapeArgument(password) + "\"";
                    if (useAMS)
                        argument += " --service=ams";

                    p = new Process();
                    ProcessStartInfo pInfo = new ProcessStartInfo(cliPath, argument);
                    pInfo.UseShellExecute = false;
                    pInfo.CreateNoWindow = true;
                    pInfo.RedirectStandardOutput = true;
                    // Output is decoded with code page 850 instead of the default encoding.
                    pInfo.StandardOutputEncoding = System.Text.Encoding.GetEncoding(850);
                    p.StartInfo = pInfo;
                    p.Start();
                    // Reading all of standard output before WaitForExit keeps the child process
                    // from blocking on a full output pipe.
                    content = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (p != null)
                    {
                        p.WaitForExit();
                        p.Close();
                    }
                }

                // The success message is the only sign that the listing worked; without it nothing
                // is parsed, even if rows were printed.
                if (content.Contains("The operation completed successfully") || content.Contains("Die Aktion wurde erfolgreich abgeschlossen."))
                {
                    using (StringReader sr = new StringReader(content))
                    {
                        string line = string.Empty;
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Blank lines, the version notice and the success line are skipped;
                            // every other line is treated as a VM row.
                            if (!line.Equals(string.Empty) && !line.Contains("The versions of the command-line tool") && !line.Contains("The operation completed successfully.") 
                                && !line.Contains("Die Aktion wurde erfolgreich abgeschlossen."))
                            {
                                // Fields are GUID, name, IP, backup state and execution state, in
                                // that order. A line with fewer than five fields throws, which
                                // ends parsing through the outer catch and returns only the VMs
                                // read before it.
                                string[]   values = line.Split(new[] { "\t" }, StringSplitOptions.None);
                                VMData vm = new VMData();
                                vm.GUID = values[0].Trim();
                                vm.Name = values[1].Trim();
                                vm.IP = values[2].Trim();
                                vm.BackupState = values[3].Trim();
                                vm.ExecutionState = values[4].Trim();
                                vms.Add(vm);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return vms;
        }

        /// <summary>
        /// Escapes a value for use inside double quotes on a Windows command line, and returns an
        /// empty string for null. Backslashes are counted and only doubled when they come before a
        /// quote or at the end of the value, since only there would they be read as escapes.
        /// Example: a\"b becomes a\\\"b, and dir\ becomes dir\\ so the closing quote added by the
        /// caller stays a quote.
        /// </summary>
        private static string escapeArgument(string value)
        {
            if (value == null)
                return string.Empty;

            StringBuilder escaped = new StringBuilder();
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                    escaped.Append('\\', backslashes * 2 + 1);
                else
                    escaped.Append('\\', backslashes);
                escaped.Append(ch);
                backslashes = 0;
            }
            escaped.Append('\\', backslashes * 2);
            return escaped.ToString();
        }

        /// <summary>
        /// Looks up the client path in HKLM under the CLI key; on 64-bit systems it tries the
        /// Wow6432Node view first, then the native one. It returns an empty string when the key or
        /// its 'Path' value is missing, the stored file does not exist, or any step throws. An
        /// opened key is closed in the finally block.
        /// </summary>
        public string getCLIPath()
        {
            string retval = string.Empty;
            RegistryKey reg = null;
            try
            {
                if (QuaneVex.Utilities.OSTools.getArchitecture() == 64)
                {
                    reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Acronis\CLI");
                    if (reg == null)
                    {
                        reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Acronis\CLI");
                    }
                }
                else
                {
                    reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Acronis\CLI");
                }

                if (reg != null)
                {
                    // A missing 'Path' value makes ToString throw, and the catch turns that into
                    // the empty result.
                    retval = reg.GetValue("Path").ToString();
                    if (!File.Exists(retval))
                    {
                        retval = string.Empty;
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                try
                {
                    if (reg != null)
                        reg.Close();
                }
                catch (Exception) { }
            }
            return retval;
        }
    }
}
