/*
 * Checks and enforces the Windows Update policy on workstations, and can undo those changes. The
 * agent reads three parameters and passes them to WindowsUpdatePatchFuncs. That class first saves
 * the Windows Update policy registry key with reg.exe and the fast startup state with powercfg
 * into files under the common application data folder. It then clears and rewrites the policy
 * values, and reads the last search and install dates through the Windows Update COM interface to
 * judge whether the last install is too old. The list and remote data requests restore the
 * settings from those files, and each file is written only while it is missing.
 */
using System;
using System.IO;
using System.Diagnostics;

using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System.Text;
using log4net;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using WUApiLib;

namespace QuaneVex.Agents.WindowsUpdatePatchAgent
{
    /// <summary>
    /// Holds a name, a value and an integer type tag; until setKeyValue is called the getters
    /// return empty strings and 0.
    /// </summary>
    public class keyValue
    {
        private int _nType = 0;
        private string _strName = "";
        private string _strValue = "";

        /// <summary>
        /// Default Konstruktor
        /// </summary>
        public keyValue()
        {

        }

        /// <summary>
        /// Key-Value Paar setzen
        /// </summary>
        /// <param name="strName"></param>
        /// <param name="strValue"></param>
        /// <param name="nType"></param>
        public void setKeyValue(string strName, string strValue, int nType)
        {
            // All three fields are overwritten together, so a second call replaces the whole pair
            // rather than merging with the first.
            _strName = strName;
            _strValue = strValue;
            _nType = nType;
        }

        /// <summary>
        /// Name auslesen
        /// </summary>
        /// <returns></returns>
        public string getName()
        {
            return _strName;
        }

        /// <summary>
        /// Value auslesen
        /// </summary>
        /// <returns></returns>
        public string getValue()
        {
            return _strValue;
        }

        /// <summary>
        /// Art des Wertes auslesen
        /// </summary>
        /// <returns></returns>
        public int getType()
        {
            return _nType;
        }

    }

    /// <summary>
    /// Registers the agent under a name and GUID with descriptive metadata; the category is set to
    /// Operating System.
    /// </summary>
    [QuaneVex.DataTypes.Agents.AgentAttribute("WindowsUpdatePatchAgent", "27732E91-AE47-4a4d-8176-FAE9F6721984", true,
        Author = "Sam Taylor",
        Version = "1.0",
        CreateDate = "06.05.2013",
        Category = "Operating System")]
    public class WindowsUpdatePatchAgent : GenericAgent
    {

        /// <summary>
        /// Shared by all instances; errors from execute and the remote requests are logged here.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WindowsUpdatePatchAgent));
        /// <summary>
        /// Each agent instance owns one helper, and every check or restore request goes through it.
        /// </summary>
        WindowsUpdatePatchFuncs funcs = new WindowsUpdatePatchFuncs();

        #region Agent Implementation

        /// <summary>
        /// @see WindowsUpdatePatchAgent
        /// </summary>
        public override Result execute()
        {
            // The result starts as the container that getWindowsUpdatePatchStatus fills with
            // values, measurement and message.
            Result res = new Result("main", 100, Guid);

            //Test, if the needed arguments for the agent are sent
            if (no_args())
            {
                // If any of the three parameters is empty, the check is skipped with state Unknown
                // and no summary value is added.
                res.State = ResultState.Unknown;
                return res;
            }
            try
            {

                int install_time = 3;
                if (!isParameterEmpty("updateTime"))
                {
                    // int.TryParse sets the out value to 0 when parsing fails, so a value such as
                    // "abc" gives an install time of 0, not the default 3.
                    int.TryParse(Parameter["updateTime"], out install_time);
                }
                int update_option = 0;
                if (!isParameterEmpty("updateOption"))
                {
                    // The option decides which extra update classes setRegistryKeys enables: 0
                    // sets both AutoInstallMinorUpdates and IncludeRecommendedUpdates, 1 sets only
                    // IncludeRecommendedUpdates, and any other number sets neither.
                    int.TryParse(Parameter["updateOption"], out update_option);
                }
                int max_days = 30;
                if (!isParameterEmpty("maxDaysSinceLastInstall"))
                {
                    // Threshold in days; a last install 31.0 days ago fails against 30, while
                    // exactly 30.0 still passes, because the comparison is strictly greater.
                    int.TryParse(Parameter["maxDaysSinceLastInstall"], out max_days);
                }

                // The same result object is passed in and returned, so values added by the helper
                // sit beside the summary added below.
                res = funcs.getWindowsUpdatePatchStatus(install_time, update_option, max_days, res);

            }
            catch (Exception te)
            {
                // Reached only for exceptions that escape the helper; the helper catches its own
                // errors, so this mostly covers parameter access.
                log4.Error("Windows Update Patch Agent unknownErr", te);
                res.Message = "An unknown error occured during the execution of our Windows Update Patch check";
                res.State = ResultState.Failure;
                res.addValue("unknownInitErr", new ResultValue(ResultState.Failure));
            }
            // Added on both the normal and the failure path, and it mirrors whatever final state
            // the result holds at this point.
            res.addValue("summary", new ResultValue(res.State));
            return res;
        }

        /// <summary>
        /// Test, if the needed arguments for the agent are sent
        /// </summary>
        /// <returns></returns>
        bool no_args()
        {
            // True when any one of the three required parameters is missing, so all three must be
            // sent for a check to run.
            return isParameterEmpty("updateOption") || isParameterEmpty("maxDaysSinceLastInstall") || isParameterEmpty("updateTime");
        }
        #endregion

        #region list request
        /// <summary>
        /// A list request does not list anything; it undoes the agent's changes and reports the
        /// outcome as a one-element array.
        /// </summary>
        public override string getList(string information)
        {
            try
            {
                // The registry restore runs first; if it throws, the fast startup restore is
                // skipped and only the error message is returned.
                funcs.restorKeysBack();
                funcs.restoreFastBootOption();
                return "[" + keyLabelToJson("Success", "Restore was successfull") + "]";

            }
            catch (Exception e)
            {
                // The failure entry has an empty key and carries the exception text as its label.
                return "[" + keyLabelToJson("", e.Message.ToString()) + "]";
            }
        }
        #endregion

        #region remote data request
        /// <summary>
        /// Performs the same two-step restore as getList but reports through RemoteData, logging
        /// the failure and setting its error text.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData res = new RemoteData();
            try
            {
                funcs.restorKeysBack();
                funcs.restoreFastBootOption();
                res.addValue("Success", "Restore was successfull!");
            }
            catch (Exception e)
            {
                log4.Error("WindowsUpdatePatch, getRemote", e);
                res.setError(e.Message);
            }
            return res;
        }
        #endregion

    }


    /// <summary>
    /// Does the actual work: backup, policy rewrite, status read through the COM interface, and
    /// restore of registry and fast startup settings.
    /// </summary>
    class WindowsUpdatePatchFuncs
    {

        /// <summary>
        /// Uses the agent's logger type, so messages from this class appear under the agent's
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WindowsUpdatePatchAgent));

        /// <summary>
        /// Hive file written by reg.exe save and read back by reg.exe restore; while it exists, no
        /// new registry backup is taken.
        /// </summary>
        private string REG_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\registrySave.reg");
        /// <summary>
        /// Text file holding a single FastStartup=yes or FastStartup=no line; restoreFastBootOption
        /// only looks for "yes" anywhere in it.
        /// </summary>
        private string FAST_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\fastSave.upd");

        /// <summary>
        /// Parent policy key; setRegistryKeys clears it down to one value, ElevateNonAdmins.
        /// </summary>
        private const string UPDATE_KEY = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
        /// <summary>
        /// Child key that receives the detailed automatic update settings.
        /// </summary>
        private const string UPDATE_KEY2 = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";

        /// <summary>
        /// Methode für den WindowsUpdatePatchAgent mit den Argumenten installTime, updateOption und maxDays
        /// </summary>
        public Result getWindowsUpdatePatchStatus(int installTime, int updateOption, int maxDays, Result result)
        {
            // Collects a plain text report that becomes the result message whatever path is taken.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Windows Update Patch Overview");
            sb.AppendLine("---------------------------------------------");
            try
            {
                // Servers fail at once with noWorkstation, and no backup or registry change is
                // made on them.
                if (!DetectFunctions.isWorkstation())
                {
                    sb.AppendLine("--ERROR: This sensor can not be used on server operating systems. Sorry!");
                    result.addValue("noWorkstation", new ResultValue(ResultState.Failure));
                    result.State = ResultState.Failure;
                }
                else
                {

                    try
                    {
                        // The backup runs only once; later runs skip it, so the file keeps the
                        // settings from before the first rewrite and not the agent's own values.
                        if (!File.Exists(REG_PATH))
                        {
                            saveOldRegistrySettings();
                        }
                    }
                    catch (Exception de)
                    {
                        log4.Error("WindowsUpdatePatch, saveoldreg", de);
                        sb.AppendLine(de.Message);
                        result.addValue("oldRegErr", new ResultValue(ResultState.Failure));
                        result.State = ResultState.Failure;
                    }

                    // Each later stage runs only while the state is still OK, so a failed backup
                    // stops the policy rewrite that would otherwise lose the original values.
                    if (result.State == ResultState.OK)
                    {

                        try
                        {
                            if (!File.Exists(FAST_PATH))
                            {
                                // Same one-time rule as the registry backup. When the OS version
                                // check inside the method does not match, no file is written and
                                // this call repeats on every run.
                                saveOldFastBootConfig();
                            }
                        }
                        catch (Exception de)
                        {
                            log4.Error("WindowsUpdatePatch, savefastboot", de);
                            sb.AppendLine(de.Message);
                            result.addValue("oldFastbootErr", new ResultValue(ResultState.Failure));
                            result.State = ResultState.Failure;
                        }


                        if (result.State == ResultState.OK)
                        {

                            if (result.MeasurementValues == null)
                            {
                                // Created only when the incoming result has no measurement
                                // container yet, with maxDays passed as its first argument.
                                result.MeasurementValues = new MeasurementValues(maxDays, MeasurementUnit.Count);
                            }

                            // Exceptions from here are not caught locally; they reach the outer
                            // catch, which reports unknownErr, and the OK value below is not
                            // added.
                            setRegistryKeys(installTime, updateOption);

                            sb.AppendLine("--OK: Automatic installation of updates is enabled!");
                            result.addValue("autoUpdateYes", new ResultValue(ResultState.OK));

                            // Creates the COM object by CLSID and casts it with "as"; if the cast
                            // yields null, the next property access throws and the outer catch
                            // reports unknownErr.
                            Type t = Type.GetTypeFromCLSID(new Guid("BFE18E9C-6D87-4450-B37C-E02F0B373803"));

                            IAutomaticUpdates2 updates2 = Activator.CreateInstance(t) as WUApiLib.IAutomaticUpdates2;

                            // The COM dates come back as objects and are unboxed to DateTime; a
                            // value that is not a DateTime makes the cast throw, which is also
                            // handled by the outer catch.
                            sb.AppendLine("--INFO: Last full search for updates at " + ((DateTime)updates2.Results.LastSearchSuccessDate).ToLocalTime().ToString());

                            DateTime lastdate = ((DateTime)updates2.Results.LastInstallationSuccessDate).ToLocalTime();

                            // Age in days rounded to one decimal, e.g. an install 45 days and 6
                            // hours ago gives 45.25, which rounds to 45.2 and fails a threshold of
                            // 30.
                            double val = Math.Round((DateTime.Now - lastdate).TotalDays, 1);

                            ResultValue val2 = null;
                            if (val > maxDays)
                            {
                                // Only an old install turns the whole result to Failure; a recent
                                // one leaves the state untouched.
                                result.State = ResultState.Failure;
                                val2 = new ResultValue(ResultState.Failure);
                                sb.AppendLine("--ERROR: successfull installtion of updates at " + lastdate.ToString());
                            }
                            else
                            {
                                val2 = new ResultValue(ResultState.OK);
                                sb.AppendLine("--OK: successfull installtion of updates at " + lastdate.ToString());
                            }
                            // Both dates are stored as strings on the updInf value, in the local
                            // format produced by ToString.
                            val2.addValue("lastSearch", ((DateTime)updates2.Results.LastSearchSuccessDate).ToLocalTime().ToString());
                            val2.addValue("lastInstall", lastdate.ToString());
                            result.addValue("updInf", val2);
                            // The rounded day count is the measured value, whether the check
                            // passed or failed.
                            result.MeasurementValues.setValue("Days since last update", val);

                        }
                    }
                }
            }
            catch (Exception te)
            {
                log4.Error("Windows Update Patch Agent unknownErr", te);
                sb.AppendLine("An unknown error occured during the execution of our Windows Update Patch check");
                result.State = ResultState.Failure;
                result.addValue("unknownErr", new ResultValue(ResultState.Failure));
            }
            // Set on every path, including the server and error paths, so the report always
            // reaches the caller.
            result.Message = sb.ToString();
            return result;
        }


        /// public AgentResult getWindowsUpdatePatchStatus(int installTime, int updateOption, int maxDays)
        /// <summary>
        /// <a>Agents.WindowsUpdatePatchAgent.WindowsUpdatePatchFuncs().getWindowsUpdatePatchStatus(System.Int32, System.Int32, System.Int32)</a>
        /// Methode für den WindowsUpdatePatchAgent mit den Argumenten installTime, updateOption und maxDays
        /// </summary>
        public AgentResult getWindowsUpdatePatchStatus(int installTime, int updateOption, int maxDays)
        {
            // Older variant with the same steps but no state gating. Any backup or rewrite error
            // goes to the outer catch and sets IsError.
            AgentResult ar = new AgentResult();

            try
            {
                if (!DetectFunctions.isWorkstation())
                {
                    // Unlike the Result overload, the server case only adds a message and leaves
                    // IsError unset.
                    ar.Message.AppendLine("This sensor can not be used on server operating systems. Sorry!");
                }
                else
                {


                    // Backups run unconditionally here; if one throws, the rewrite below is
                    // skipped, because the exception jumps to the outer catch.
                    if (!File.Exists(REG_PATH))
                    {
                        saveOldRegistrySettings();
                    }

                    if (!File.Exists(FAST_PATH))
                    {
                        saveOldFastBootConfig();
                    }

                    setRegistryKeys(installTime, updateOption);

                    ar.Message.AppendLine("Automatic installation of updates is set");

                    // Failures while reading dates from the COM object are kept local: they add a
                    // note but do not set IsError.
                    try
                    {
                        log4.Debug("begin wuacheck");

                        Type t = Type.GetTypeFromCLSID (new Guid("BFE18E9C-6D87-4450-B37C-E02F0B373803"));
                        
                        IAutomaticUpdates2 updates2 = Activator.CreateInstance(t) as WUApiLib.IAutomaticUpdates2;

                        ar.Message.AppendLine("Last full search for updates: " + ((DateTime)updates2.Results.LastSearchSuccessDate).ToLocalTime().ToString());
                        ar.Message.AppendLine("Last successfull installtion of updates: " + ((DateTime)updates2.Results.LastInstallationSuccessDate).ToLocalTime().ToString());

                        log4.Debug("finished");

                        DateTime lastdate = ((DateTime)updates2.Results.LastInstallationSuccessDate).ToLocalTime();

                        // Same rounding and strict comparison as the other overload; the day count
                        // appears in the message only when the threshold is exceeded.
                        double val = Math.Round((DateTime.Now - lastdate).TotalDays, 1);
                        if (val > maxDays)
                        {
                            ar.IsError = true;
                            ar.Message.AppendLine("Error: Threshold reached, updates done " + val.ToString() + " days ago");
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Error("Windows Update Patch Agent, wua", e);

                        ar.Message.AppendLine("No further update information available");
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Windows Update Patch Agent", e);
                ar.IsError = true;
                ar.Message.AppendLine(e.Message.ToString());
            }

            log4.Debug("return");

            return ar;
        }

        /// private void saveOldRegistrySettings()
        /// <summary>
        /// <a>Agents.WindowsUpdatePatchAgent.WindowsUpdatePatchFuncs().saveOldRegistrySettings()</a>
        /// Methode für das Speichern der alten Registry Einstellungen
        /// </summary>
        private void saveOldRegistrySettings()
        {
            // Stays empty if starting or reading the process throws, because that exception is
            // swallowed; the check below then treats it as failure.
            string output = string.Empty;
            try
            {
                // Saves the parent policy key, including its subkeys, to REG_PATH as a hive file.
                ProcessStartInfo ps = new ProcessStartInfo("reg.exe", "save HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate " + REG_PATH);
                ps.UseShellExecute = false;
                ps.WindowStyle = ProcessWindowStyle.Hidden;
                ps.RedirectStandardOutput = true;
                ps.CreateNoWindow = true;

                Process reg = new Process();
                reg.StartInfo = ps;
                reg.Start();
                // Waits up to five seconds; ReadToEnd below still blocks until reg.exe closes its
                // output stream.
                reg.WaitForExit(5000);

                output = reg.StandardOutput.ReadToEnd();
            }
            catch (Exception) { }

            // Success is recognised only by German or English phrases in the output. A "not found"
            // reply also counts, so a machine without the policy key can still proceed.
            if (!output.Contains("erfolgreich") && !output.Contains("success") && !output.Contains("wurde nicht gefunden") && !output.Contains("was not found"))
            {
                log4.Debug("ouput windows silent update: " + output);
                // The message tells the user how to create the backup manually, so a later run
                // finds the file and skips this step.
                throw new Exception("Could not create an restore point from the Windows Update registry keys. Please make a backup of your Windows Update registry on the command line with 'reg.exe save HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate " + REG_PATH + "'");
            }
        }

        /// private void saveOldFastBootConfig()
        /// <summary>
        /// <a>Agents.WindowsUpdatePatchAgent.WindowsUpdatePatchFuncs().saveOldFastBootConfig()</a>
        /// Methode für das Speichern der alten Fastboot Einstellungen
        /// </summary>
        private void saveOldFastBootConfig()
        {
            string output = string.Empty;
            // Declared outside the try so the finally block can close it whatever path is taken.
            RegistryKey regkey_power = null;
            try
            {
                log4.Debug("into saveoldFastBoot");

                // Fast startup is recorded and switched off only when the OS version string
                // contains "8"; on any other version the method returns without writing FAST_PATH.
                if (new QuaneVex.Agent.Common.OSInformation.OSInformation().getOSVersionString(false).Contains("8"))
                {

                    ProcessStartInfo ps = new ProcessStartInfo("powercfg.exe", "/a");
                    ps.UseShellExecute = false;
                    ps.WindowStyle = ProcessWindowStyle.Hidden;
                    ps.RedirectStandardOutput = true;
                    // Reads output in the system's default code page so the localized phrases
                    // below can match.
                    ps.StandardOutputEncoding = Encoding.Default;
                    ps.CreateNoWindow = true;

                    Process reg = new Process();
                    reg.StartInfo = ps;
                    reg.Start();
                    reg.WaitForExit(5000);

                    output = reg.StandardOutput.ReadToEnd();

                    // Cuts the output at the start of the list of unavailable states in the German
                    // output, so a fast startup entry listed there does not count as available.
                    if (output.Contains("Die folgenden Standbymodusfunktionen sind auf diesem System nicht verf\u0081gbar:"))
                    {
                        output = output.Substring(0, output.IndexOf("Die folgenden Standbymodusfunktionen sind auf diesem System nicht verf\u0081gbar:"));
                    }

                    // Same cut for English output; after both cuts, only the available states are
                    // searched.
                    if (output.Contains("The following sleep states are not available on this system:"))
                    {
                        output = output.Substring(0, output.IndexOf("The following sleep states are not available on this system:"));
                    }



                    bool isFastBoot = false;
                    // Matches the English or German name of the feature in the remaining text.
                    if (output.Contains("Fast Startup") || output.Contains("Schnellstart"))
                    {
                        isFastBoot = true;
                    }

                    if (File.Exists(FAST_PATH))
                    {
                        File.Create(FAST_PATH);
                    }


                    // OpenOrCreate does not truncate, so text from a longer earlier file could
                    // remain after the line written here.
                    using (StreamWriter writer = new StreamWriter(File.Open(FAST_PATH, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)))
                    {
                        if (isFastBoot)
                        {
                            writer.WriteLine("FastStartup=yes");
                        }
                        else
                        {
                            writer.WriteLine("FastStartup=no");
                        }
                    }

                    // Turns hibernation off; the step runs only after the previous state has been
                    // written to FAST_PATH.
                    ps = new ProcessStartInfo("powercfg.exe", "/H OFF");
                    ps.UseShellExecute = false;
                    ps.WindowStyle = ProcessWindowStyle.Hidden;
                    ps.RedirectStandardOutput = true;
                    ps.CreateNoWindow = true;

                    Process reg2 = new Process();
                    reg2.StartInfo = ps;
                    reg2.Start();
                    reg2.WaitForExit(5000);

                    output = reg2.StandardOutput.ReadToEnd();
                    // Any text printed by powercfg is treated as an error, so a silent run is the
                    // only success.
                    if (output.Trim() != string.Empty)
                    {
                        throw new Exception("Could not save fastboot config. Please create manually this file " + FAST_PATH + " and add the line FastStartup=yes or FastStartup=no wether fast startup is enabled or disabled on the system. After that execute the command powercfg /H OFF on the command line to deactivate fast startup!");
                    }

                    // Also sets HiberbootEnabled to 0 when the power key exists; a missing key is
                    // skipped silently.
                    regkey_power = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power", true);

                    if (regkey_power != null)
                    {
                        regkey_power.SetValue("HiberbootEnabled", 0);
                    }
                }

            }
            catch (Exception e)
            {
                // Every failure in this method, including the ones thrown above, is logged and
                // replaced by one exception with manual instructions.
                log4.Error("WindowsPatchAgent, saveOldFastBootConf", e);
                throw new Exception("Could not save fastboot config. Please create manually this file " + FAST_PATH + " and add the line FastStartup=yes or FastStartup=no wether fast startup is enabled or disabled on the system. After that execute the command powercfg /H OFF on the command line to deactivate fast startup!");
            }
            finally
            {
                try
                {
                    if (regkey_power != null)
                    {
                        // Closing errors are swallowed so they cannot replace the exception thrown
                        // from the catch block.
                        regkey_power.Close();
                        regkey_power = null;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Public restore entry used by the list and remote data requests; it needs the hive file
        /// left by saveOldRegistrySettings.
        /// </summary>
        public void restorKeysBack()
        {
            if (!File.Exists(REG_PATH))
            {
                // Without a backup file nothing is changed, and the caller's fast startup restore
                // is skipped as well.
                throw new Exception("Nothing to restore. No restore point found!");
            }

            string output = string.Empty;
            try
            {
                // Overwrites the parent policy key, including AU, with the saved hive. The backup
                // file is left in place, so later checks still skip a new backup.
                ProcessStartInfo ps = new ProcessStartInfo("reg.exe", "restore HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate " + REG_PATH);
                ps.UseShellExecute = false;
                ps.WindowStyle = ProcessWindowStyle.Hidden;
                ps.RedirectStandardOutput = true;
                // Decodes reg.exe output as UTF-8 here, unlike the backup, which uses the process
                // default.
                ps.StandardOutputEncoding = Encoding.UTF8;
                ps.CreateNoWindow = true;

                Process reg = new Process();
                reg.StartInfo = ps;
                reg.Start();
                reg.WaitForExit(5000);

                output = reg.StandardOutput.ReadToEnd();
            }
            catch (Exception) { }

            // Only German or English success words count; empty output, from a swallowed start or
            // read error, makes this throw.
            if (!output.Contains("erfolgreich") && !output.Contains("success"))
            {
                throw new Exception("Could not restore information. Please run reg.exe with the following parameters manually. 'reg.exe import HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate " + REG_PATH + "'");
            }
        }

        /// <summary>
        /// Reverses saveOldFastBootConfig from the FAST_PATH file, under the same version-string
        /// check.
        /// </summary>
        public void restoreFastBootOption()
        {
            string output = string.Empty;
            RegistryKey regkey_power = null;
            try
            {
                string ver = new QuaneVex.Agent.Common.OSInformation.OSInformation().getOSVersionString(false);

                if (ver.Contains("8"))
                {

                    bool isActivated = false;

                    // Throws when FAST_PATH is missing; the catch below turns that into the
                    // generic restore error.
                    using (StreamReader reader = new StreamReader(File.Open(FAST_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        // Any "yes" in the file counts as enabled, so "FastStartup=yes" restores
                        // ON and anything else restores OFF.
                        if (reader.ReadToEnd().Contains("yes"))
                        {
                            isActivated = true;
                        }
                        else
                        {
                            isActivated = false;
                        }
                    }

                    string paramter = "OFF";

                    if (isActivated)
                    {
                        paramter = "ON";
                    }

                    ProcessStartInfo ps = new ProcessStartInfo("powercfg.exe", "/H " + paramter);
                    ps.UseShellExecute = false;
                    ps.WindowStyle = ProcessWindowStyle.Hidden;
                    ps.RedirectStandardOutput = true;
                    ps.CreateNoWindow = true;

                    Process reg2 = new Process();
                    reg2.StartInfo = ps;
                    reg2.Start();
                    reg2.WaitForExit(5000);

                    output = reg2.StandardOutput.ReadToEnd();

                    // As in the backup, any output from powercfg counts as a failure.
                    if (output.Trim() != string.Empty)
                    {
                        throw new Exception("Could not restore fastboot config. Please execute the command powercfg /H OFF or powercfg /H ON on the command line to deactivate or activate fast startup!");
                    }

                    // Mirrors the powercfg setting in HiberbootEnabled, 1 for ON and 0 for OFF, if
                    // the power key exists.
                    regkey_power = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power", true);

                    if (regkey_power != null)
                    {
                        if (isActivated)
                        {
                            regkey_power.SetValue("HiberbootEnabled", 1);
                        }
                        else
                        {
                            regkey_power.SetValue("HiberbootEnabled", 0);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The original exception is dropped and not logged; callers see only this
                // instruction text.
                throw new Exception("Could not restore fastboot config. Please execute the command powercfg /H OFF or powercfg /H ON on the command line to deactivate or activate fast startup!");
            }
            finally
            {
                try
                {
                    if (regkey_power != null)
                    {
                        regkey_power.Close();
                        regkey_power = null;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Rewrites the automatic update policy from scratch. The old values are removed first, so
        /// only the values written here remain afterwards.
        /// </summary>
        private void setRegistryKeys(int installTime, int updateOption)
        {


            RegistryKey regkey = null;
            RegistryKey regkey2 = null;
            try
            {

                // Both keys are opened writable; a missing key comes back as null and is created
                // below.
                regkey = Registry.LocalMachine.OpenSubKey(UPDATE_KEY, true);
                regkey2 = Registry.LocalMachine.OpenSubKey(UPDATE_KEY2, true);

                if (regkey == null)
                {
                    // CreateSubKey builds any missing parent keys, and the key is then opened
                    // again for writing.
                    Registry.LocalMachine.CreateSubKey(UPDATE_KEY);
                    regkey = Registry.LocalMachine.OpenSubKey(UPDATE_KEY, true);
                }

                if (regkey2 == null)
                {
                    Registry.LocalMachine.CreateSubKey(UPDATE_KEY2);
                    regkey2 = Registry.LocalMachine.OpenSubKey(UPDATE_KEY2, true);
                }

                // Only errors while writing values are wrapped in the generic message; errors
                // opening or creating the keys propagate unchanged.
                try
                {
                    // Deletes every value under the parent key, then leaves ElevateNonAdmins as
                    // its only value.
                    foreach (string key in regkey.GetValueNames())
                    {
                        regkey.DeleteValue(key);
                    }
                    regkey.SetValue("ElevateNonAdmins", 0);



                    // Clears the AU key as well, so options not written below, such as the two
                    // update class flags, end up absent rather than keeping old values.
                    foreach (string key in regkey2.GetValueNames())
                    {
                        regkey2.DeleteValue(key);
                    }

                    if (updateOption == 0)
                    {
                        regkey2.SetValue("AutoInstallMinorUpdates", 1);
                    }





                    regkey2.SetValue("DetectionFrequencyEnabled", 1);
                    regkey2.SetValue("DetectionFrequency", 1);
                    regkey2.SetValue("NoAutoRebootWithLoggedOnUsers", 1);
                    regkey2.SetValue("RebootRelaunchTimeoutEnabled", 0);
                    if (updateOption == 0 || updateOption == 1)
                    {
                        regkey2.SetValue("IncludeRecommendedUpdates", 1);
                    }
                    // Written in seconds, 7 * 60 = 420.
                    regkey2.SetValue("RebootWarningTimeout", 7 * 60);
                    regkey2.SetValue("RebootWarningTimeoutEnabled", 1);
                    // Day 0 is written together with the install hour taken from the updateTime
                    // parameter.
                    regkey2.SetValue("ScheduledInstallDay", 0);

                    regkey2.SetValue("NoAutoUpdate", 0);

                    // Written as passed in, with no range check; a failed parse upstream gives 0.
                    regkey2.SetValue("ScheduledInstallTime", installTime);

                    log4.Debug("set value to 4");
                    // AUOptions is written as 4, and the debug line below reads it back to log the
                    // stored value.
                    regkey2.SetValue("AUOptions", 4);
                    regkey2.SetValue("AlwaysAutoRebootAtScheduledTime", 1);

                    log4.Debug("AUOptionsLog: " + regkey2.GetValue("AUOptions"));

                    regkey2.SetValue("RebootRelaunchTimeout", 28);

                    regkey2.SetValue("NoAUShutdownOption", 0);
                    regkey2.SetValue("NoAUAsDefaultShutdownOption", 0);
                }
                catch (Exception e)
                {
                    log4.Error("Windows Update Patch Agent, update keys", e);
                    throw new Exception("Could not update Windows Update configuration");
                }
            }
            finally
            {
                try
                {
                    // Both keys are closed even when a write failed; close errors are ignored so
                    // the wrapped exception still reaches the caller.
                    if (regkey != null)
                    {
                        regkey.Close();
                    }
                    if (regkey2 != null)
                    {
                        regkey2.Close();
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
