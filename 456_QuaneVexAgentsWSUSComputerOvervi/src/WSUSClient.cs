using Microsoft.UpdateServices.Administration;
using System;

namespace QuaneVex.Agents.WSUSComputerOverviewAgent
{
    /// <summary>
    /// Plain holder for one computer's name, identifier and last sync and report times.
    /// </summary>
    public class WSUSClient
    {
        private string fullDomName = string.Empty;
        /// <summary>
        /// MinValue stays here until a sync time is assigned.
        /// </summary>
        private DateTime lastSyncDate = DateTime.MinValue;
        private string id = string.Empty;
        private DateTime lastReportDate = DateTime.MinValue;

        public string FullDomName
        {
            get
            {
                return fullDomName;
            }

            set
            {
                fullDomName = value;
            }
        }
        public DateTime LastSyncDate
        {
            get
            {
                return lastSyncDate;
            }

            set
            {
                lastSyncDate = value;
            }
        }
        public string Id
        {
            get
            {
                return id;
            }

            set
            {
                id = value;
            }
        }
        public DateTime LastReportDate
        {
            get
            {
                return lastReportDate;
            }

            set
            {
                lastReportDate = value;
            }
        }
    }

    /// <summary>
    /// Per-computer update counts by state; the setters do not check the values, so negative counts
    /// are kept as given.
    /// </summary>
    public class WSUSClientUpdateInfo
    {
        private int installed; //Count of installed updates
        private int failed; // Count of updates for which installation has failed.
        private int notInstalled; //Count of approved for install but not installed updates
        private int unknownCount; //How many updates has no status yet
        private int notApplicable; //Count of updates which are not applicable
        private int downloaded; // How many updates downloaded or/(and) installed.

        public int Installed
        {
            get
            {
                return installed;
            }

            set
            {
                installed = value;
            }
        }
        public int Failed
        {
            get
            {
                return failed;
            }

            set
            {
                failed = value;
            }
        }
        public int NotInstalled
        {
            get
            {
                return notInstalled;
            }

            set
            {
                notInstalled = value;
            }
        }
        public int UnknownCount
        {
            get
            {
                return unknownCount;
            }

            set
            {
                unknownCount = value;
            }
        }
        public int NotApplicable
        {
            get
            {
                return notApplicable;
            }

            set
            {
                notApplicable = value;
            }
        }
        public int Downloaded
        {
            get
            {
                return downloaded;
            }

            set
            {
                downloaded = value;
            }
        }

        /// <summary>
        /// Returns 0 when Installed plus NotApplicable is 0, even if other counts are set;
        /// Downloaded is not used.
        /// </summary>
        public double getPercentageInstalled()
        {
            double percentage = 0;

            int onlyNeededUpdates = NotApplicable + Installed;
            int allUpdates = Failed + NotInstalled + UnknownCount;
            // This check also keeps both divisions below from dividing by zero, since each
            // divides by a total that includes this positive count.
            if (onlyNeededUpdates > 0)
            {
                // Example: 20 installed or not applicable against 30 failed, missing or unknown
                // gives 20 / 50 * 100 = 40.
                if (allUpdates > (onlyNeededUpdates))
                {
                    percentage = ((double)(onlyNeededUpdates) / (double)(onlyNeededUpdates + allUpdates)) * 100;
                }
                else
                {
                    // Example: 20 installed or not applicable against 5 failed, missing or unknown
                    // gives 100 - 20 = 80.
                    percentage = ((double)(allUpdates) / (double)(onlyNeededUpdates + allUpdates)) * 100;
                    percentage = 100 - percentage;
                }
                if (percentage == 98)
                {
                    percentage = Math.Round(percentage, 1, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // Rounds to one decimal with the default banker's rounding, so 12.25 becomes
                    // 12.2.
                    percentage = Math.Round(percentage, 1);
                }
            }
            return percentage;
        }
    }
}
