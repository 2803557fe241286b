/*
 * Asks logged-in users to reboot by launching a notifier program in their sessions, and prepares
 * the next shutdown to run patching without asking. doExecute returns early if the notifier is
 * already running. Otherwise it fetches customer settings over REST for the company name and
 * support contact shown in the notice, builds the command line and launches it for the listed
 * users. It then writes marker files and registry parameters. The job reports success in all
 * cases; failures are only logged.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;


namespace QuaneVex.PatchManagement.Jobs
{
    class RebootNotifyJob : Job
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ScanJob));
        string url = "https://config.vendor.example/2/customer";

        public RebootNotifyJob(JObject json, IPatchManager manager) : base(json, manager)
        {
        }

        /// <summary>
        /// Reads one string field from the settings response, preferring the distributor object
        /// over the customer object when both exist. A non-OK response, a missing key, or a
        /// response lacking both objects (the null access throws and is caught) yields an empty
        /// string, so callers can substitute defaults.
        /// </summary>
        private string getFromResponse(IRestResult res, string key)
        {
            if (!res.IsOK)
                return string.Empty;
            try
            {
                JObject obj = res.Json;
                JObject customerOrDistributor;
                
                if (obj.ContainsKey("distributor"))
                    customerOrDistributor = (JObject)obj["distributor"];
                else
                    customerOrDistributor = (JObject)obj["customer"];

                if (customerOrDistributor.ContainsKey(key))
                    return (string)customerOrDistributor[key];
            }
            catch (Exception e)
            {
                log4.Debug("invalid customer information", e);
                log4.Debug(res.Body);
            }
            return string.Empty;
        }

        private string getCompanyName(IRestResult res)
        {
            string name = getFromResponse(res, "companyName");
            if (string.IsNullOrEmpty(name))
            {
                name = "QuaneVex";
            }
            return name;
        }

        private string getHotline(IRestResult res)
        {
            // Phone number wins, email is tried only when no phone is set, and a fixed address is
            // the last fallback, so the result is never empty.
            string hotline = getFromResponse(res, "phone");
            if (string.IsNullOrEmpty(hotline))
            {
                hotline = getFromResponse(res, "email");
            }

            if (string.IsNullOrEmpty(hotline))
            {
                hotline = "support@vendor.example";
            }
            return hotline;
        }

        /// <summary>
        /// Removes double quotes so the value cannot end its quoted argument early, and trims
        /// trailing backslashes, which would otherwise escape the closing quote under Windows
        /// argument parsing; e.g. Acme "IT"\ becomes Acme IT. A null value would throw, but both
        /// callers pass a non-empty default.
        /// </summary>
        private static string sanitizeArgument(string value)
        {
            return value.Replace("\"", string.Empty).TrimEnd('\\');
        }

        protected override bool doExecute()
        {
            log4.InfoFormat("Created reboot notify job with the id {0}", JobId);

            //Test if notifier 
            bool running = processRunning("QuaneVex.Notifier");
            // An instance already running under the name without .exe counts as notified, so no
            // second window is opened.
            if (running)
            {
                log4.Info("Notifier already running. Stopping job.");
                return true;
            }

            try
            {
                List<string> users = UserByProcess.ListUsers(Environment.MachineName);

                IRestResult res = Manager.restGet(url, new Dictionary<string, object>());

                string companyName = getCompanyName(res);
                string hotline = getHotline(res);

                StringBuilder create = new StringBuilder();
                // The command line is the notifier path, the word reboot, then the company name
                // and hotline, each wrapped in quotes.
                create.Append(Path.Combine(PathTools.getServicePath(), "QuaneVex.Notifier.exe"));
                create.Append(" ");
                create.Append("reboot");
                create.Append(" ");
                create.AppendFormat("\"{0}\"", sanitizeArgument(companyName));
                create.Append(" ");
                create.AppendFormat("\"{0}\"", sanitizeArgument(hotline));
                string cmdCreate = create.ToString();

                log4.DebugFormat("will try to launch cmd command: {0}", cmdCreate);
                ProcessAsUser.Launch(cmdCreate, users);
                
                //Means Start after shutdown and without asking
                try
                {
                    // Runs only after the launch succeeded, and its own failures are logged
                    // without affecting the outer result.
                    setForceParameterToRegistry();                }
                catch (Exception e)
                {
                    log4.Error("Setting registry key for shutdown script failed", e);
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not notify user about reboot", e);
            }
            return true;
        }


        /// <summary>
        /// Each marker file is written in its own try so one failure does not stop the other;
        /// registry errors are not caught here and reach the caller's catch.
        /// </summary>
        private void setForceParameterToRegistry()
        {
            //Means Start without asking
            try
            {
                File.WriteAllText(Path.Combine(PathTools.getDataFolder(), "suEnabled.force"), string.Empty);
                log4.Info("Wrote suEnabled.force for upcoming SU shutdown");
            }
            catch (Exception e)
            {
                log4.Error("Could not write suEnabled.force", e);
            }
            try
            {
                File.WriteAllText(Path.Combine(PathTools.getDataFolder(), "suSplashRequired.signal"), string.Empty);
                log4.Info("Wrote suSplashRequired.signal for upcoming SU shutdown");
            }
            catch (Exception e)
            {
                log4.Error("Could not write suSplashRequired.signal", e);
            }

            //find exisiting key
            using (RegistryKey start = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\Scripts\Shutdown"))
            {
                if (start != null)
                {
                    // Walks the machine shutdown-script groups two levels deep and opens each
                    // script entry writable; only entries whose Script value mentions
                    // triggerPatchRun.cmd get their Parameters set to force.
                    foreach (string groupKey in start.GetSubKeyNames())
                    {
                        using (RegistryKey group = start.OpenSubKey(groupKey))
                        {
                            foreach (string valueKey in group.GetSubKeyNames())
                            {
                                using (RegistryKey startUpParameter = group.OpenSubKey(valueKey, true))
                                {
                                    if (startUpParameter.GetValue("Script", "").ToString().Contains("triggerPatchRun.cmd"))
                                    {
                                        log4.Debug("Found legacy triggerPatchRun.cmd shutdown script, setting parameter force");
                                        startUpParameter.SetValue("Parameters", "force");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        private bool processRunning(string process)
        {
            Process[] pname = Process.GetProcessesByName(process);
            return pname.Length > 0;
        }
    }
}
