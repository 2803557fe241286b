using System.Management;
using QuaneVex.Extension.Avira;

namespace QuaneVex.Extension.Intern.Avira
{
    /// <summary>
    /// The jobs of Avira's scheduler (WMI class Scheduler, one instance per Job_Name).
    /// </summary>
    static class Scheduler
    {
        internal static ManagementObjectCollection GetScheduledJobs()
        {
            return WmiHelper.GetObjects(AviraWMIClass.Scheduler);
        }

        /// <summary>
        /// Stores the job; a job of the same name is overwritten. Start_Time is written as a WMI
        /// date ("yyyyMMddHHmmss.ffffff" and the offset in minutes).
        /// </summary>
        internal static void ScheduleJob(AviraJob job)
        {
            using (ManagementObject o = WmiHelper.CreateInstance(AviraWMIClass.Scheduler))
            {
                o["Job_Name"] = job.JobName;
                o["Job_Description"] = job.JobDescription;
                o["Job_Enabled"] = job.JobEnabled;
                o["Job_Type"] = (uint)job.JobType;
                o["Mode"] = (uint)job.Mode;
                o["Interval"] = job.Interval;
                if (job.DaysOfWeek != null)
                {
                    o["Days_of_Week"] = (uint)job.DaysOfWeek.GetDaysOfWeek();
                }
                o["Start_Time"] = ManagementDateTimeConverter.ToDmtfDateTime(job.StartTime);
                o["GUI_Mode"] = (uint)job.GuiMode;
                o["Inet_Connection"] = job.InetConnection;
                o["Start_Missed_Job"] = job.StartMissedJob;
                o["Product_Update"] = job.ProductUpdate;
                o["Profile_Name"] = job.ProfileName;
                o["Shutdown"] = job.Shutdown;
                o.Put();
            }
        }
    }
}
