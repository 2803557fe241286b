/*
 * Reads a forced-restart schedule from the job's meta object and, unless the machine is a server,
 * hands it to ForceRestartManager as TimeSpans. The constructor parses the delay, the required
 * boot time and a list of delay options, all in minutes. doExecute converts them and creates the
 * restart manager instance, returning false only when that step throws.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.PatchManagement.Helpers;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;


namespace QuaneVex.PatchManagement.Jobs
{
    class ForceRebootJob : Job
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ForceRebootJob));
        string url = "https://config.vendor.example/2/customer";
        private int delayMinutes;
        private int requiredBootTimeMinutes;
        private List<int> delayOptionsMinutes;

        public ForceRebootJob(JObject json, IPatchManager manager) : base(json, manager)
        {
            try
            {
                // A missing or non-integer field throws here and the catch leaves the remaining
                // fields at their defaults: minutes stay 0 and the options list stays null, which
                // later makes the conversion loop throw and doExecute return false.
                delayMinutes = (int)json["meta"]["delayMinutes"];
                requiredBootTimeMinutes = (int)json["meta"]["requiredBootTimeMinutes"];
                log4.Info("DelayMinutes: " + delayMinutes);
                log4.Info("RequiredBootTimeMinutes: " + requiredBootTimeMinutes);
                delayOptionsMinutes = json["meta"]["delayOptionsMinutes"].Values<int>().ToList();
                foreach (int delayOption in delayOptionsMinutes)
                {
                    log4.Info("DelayOption: " + delayOption);
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not create ForceRebootJob", e);
            }
        }

        protected override bool doExecute()
        {
            log4.InfoFormat("Created reboot notify job with the id {0}", JobId);
            
            try
            {
                /**
                 * Check if the OS is a server. If it is, the job will be skipped.
                 */
                if (OSTools.isServer())
                {
                    log4.Info("OS is a server. ForceReboot job will be skipped.");
                    // Servers count as a successful run, so the job reports success without
                    // scheduling a restart.
                    return true;
                }

                log4.Info("OS is not a server. Proceeding with ForceReboot job.");
                
                // Minutes go into the minutes slot of TimeSpan(hours, minutes, seconds), and
                // values above 59 are normalised, e.g. 90 becomes 1 hour 30 minutes.
                TimeSpan delay = new TimeSpan(0, delayMinutes, 0);
                TimeSpan requiredBootTime = new TimeSpan(0, requiredBootTimeMinutes, 0);
                List<TimeSpan> delayOptions = new List<TimeSpan>();
                
                foreach (int option in delayOptionsMinutes)
                {
                    delayOptions.Add(new TimeSpan(0, option, 0));
                }
                
                ForceRestartManager.createInstance(delay, requiredBootTime, delayOptions);
                
            }
            catch (Exception e)
            {
                log4.Error("Could not start forcedReboot", e);
                return false;
            }
            return true;
        }

    }
}
