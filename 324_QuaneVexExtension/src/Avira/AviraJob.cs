using System;

namespace QuaneVex.Extension.Avira
{
    /// <summary>
    /// A job of the Avira scheduler (scan or update); the properties are those of its WMI class
    /// Scheduler (Job_Name, Job_Type, Mode, Days_of_Week, Start_Time ...).
    /// </summary>
    public class AviraJob
    {
        public string JobName { get; set; }
        public string JobDescription { get; set; }
        public bool JobEnabled { get; set; }
        public JobType JobType { get; set; }
        public Mode Mode { get; set; }
        /// <summary>
        /// Minutes between two runs of a job in mode Interval.
        /// </summary>
        public string Interval { get; set; }
        public DaysOfWeek DaysOfWeek { get; set; }
        public DateTime StartTime { get; set; }
        public GuiMode GuiMode { get; set; }
        public bool InetConnection { get; set; }
        public bool StartMissedJob { get; set; }
        public bool ProductUpdate { get; set; }
        public string ProfileName { get; set; }
        public bool Shutdown { get; set; }
    }

    /// <summary>
    /// The weekdays of a weekly job, as the scheduler's Days_of_Week bit mask: Sunday is bit 0,
    /// Saturday bit 6 (Monday and Friday give 2 + 32 = 34).
    /// </summary>
    public class DaysOfWeek
    {
        public bool Sunday { get; set; }
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }

        public DaysOfWeek() { }

        public DaysOfWeek(int daysOfWeek)
        {
            Sunday = (daysOfWeek & 1) != 0;
            Monday = (daysOfWeek & 2) != 0;
            Tuesday = (daysOfWeek & 4) != 0;
            Wednesday = (daysOfWeek & 8) != 0;
            Thursday = (daysOfWeek & 16) != 0;
            Friday = (daysOfWeek & 32) != 0;
            Saturday = (daysOfWeek & 64) != 0;
        }

        public int GetDaysOfWeek()
        {
            return (Sunday ? 1 : 0) | (Monday ? 2 : 0) | (Tuesday ? 4 : 0) | (Wednesday ? 8 : 0) | (Thursday ? 16 : 0) | (Friday ? 32 : 0) | (Saturday ? 64 : 0);
        }
    }
}
