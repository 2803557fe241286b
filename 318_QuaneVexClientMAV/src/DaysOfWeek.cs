/*
 * Holds a seven-day on/off selection for scans and converts it between three forms: a text list of
 * day codes, the Task Scheduler library's DaysOfTheWeek flags, and an integer bit mask.
 * parseScanOnDays builds an instance from text, and the two convert methods read the same seven
 * flags to produce the other forms. When no day is set, the two convert methods differ: the flags
 * form gives every day, while the integer gives 0.
 */
using Microsoft.Win32.TaskScheduler;

namespace QuaneVex.Client.MAV {
    public class DaysOfWeek {

        private bool sunday;
        private bool monday;
        private bool tuesday;
        private bool wednesday;
        private bool thursday;
        private bool friday;
        private bool saturday;

        public DaysOfWeek() { }

        public bool Sunday { get => sunday; set => sunday = value; }
        public bool Monday { get => monday; set => monday = value; }
        public bool Tuesday { get => tuesday; set => tuesday = value; }
        public bool Wednesday { get => wednesday; set => wednesday = value; }
        public bool Thursday { get => thursday; set => thursday = value; }
        public bool Friday { get => friday; set => friday = value; }
        public bool Saturday { get => saturday; set => saturday = value; }

        /// <summary>
        /// Matches two-letter codes anywhere in the text, ignoring case, so order and separators do
        /// not matter. For example, "mo,th" sets only Monday and Thursday. Null or empty input
        /// leaves every day false.
        /// </summary>
        public static DaysOfWeek parseScanOnDays(string days) {
            DaysOfWeek t_doW = new DaysOfWeek();
            if (string.IsNullOrEmpty(days)) days = "";
            days = days.ToUpperInvariant();
            t_doW.Monday = days.Contains("MO");
            t_doW.Tuesday = days.Contains("TU");
            t_doW.Wednesday = days.Contains("WE");
            t_doW.Thursday = days.Contains("TH");
            t_doW.Friday = days.Contains("FR");
            t_doW.Saturday = days.Contains("SA");
            t_doW.Sunday = days.Contains("SU");
            return t_doW;
        }

        /// <summary>
        /// Converts this Object to a DaysOfTheWeek object.
        /// </summary>
        public DaysOfTheWeek convertToDaysOfTheWeek() {
            // AllDays is only the fallback for when no day is set. The first set day replaces it
            // rather than being ORed in, because ORing into AllDays would keep every day. Later
            // set days are ORed in, so Monday and Friday give Monday | Friday.
            DaysOfTheWeek t_dotw = DaysOfTheWeek.AllDays;
            bool first = true;
            if (Monday) {
                if (first) {
                    first = false;
                    t_dotw = DaysOfTheWeek.Monday;
                } else {
                    t_dotw |= DaysOfTheWeek.Monday;
                }
            }
            if (Tuesday) {
                if (first) {
                    first = false;
                    t_dotw = DaysOfTheWeek.Tuesday;
                } else {
                    t_dotw |= DaysOfTheWeek.Tuesday;
                }
            }
            if (Wednesday) {
                if (first) {
                    first = false;
                    t_dotw = DaysOfTheWeek.Wednesday;
                } else {
                    t_dotw |= DaysOfTheWeek.Wednesday;
                }
            }
            if (Thursday) {
                if (first) {
                    first = false;
                    t_dotw = DaysOfTheWeek.Thursday;
                } else {
                    t_dotw |= DaysOfTheWeek.Thursday;
                }
            }
            if (Friday) {
                if (first) {
                    first = false;
                    t_dotw = DaysOfTheWeek.Friday;
                } else {
                    t_dotw |= DaysOfTheWeek.Friday;
                }
            }
            if (Saturday) {
                if (first) {
                    first = false;
                    t_dotw = DaysOfTheWeek.Saturday;
                } else {
                    t_dotw |= DaysOfTheWeek.Saturday;
                }
            }
            if (Sunday) {
                if (first) {
                    first = false;
                    t_dotw = DaysOfTheWeek.Sunday;
                } else {
                    t_dotw |= DaysOfTheWeek.Sunday;
                }
            }

            return t_dotw;
        }

        public int convertToBitMaskAsInt() {
            // Sunday is bit 0 and Saturday is bit 6, so the result ranges from 0 to 127. For
            // example, Monday and Friday give 2 + 32 = 34.
            return (Sunday ? 1 : 0) + ((Monday ? 1 : 0) << 1) + ((Tuesday ? 1 : 0) << 2) + ((Wednesday ? 1 : 0) << 3) + ((Thursday ? 1 : 0) << 4) + ((Friday ? 1 : 0) << 5) + ((Saturday ? 1 : 0) << 6);
        }
    }
}
