/*
 * Holds results from a backup tool's command line: an exception that pairs its message with the
 * raw CLI output, a product record of version, name, license days and jobs, and a job state enum.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Client.MAB.NetJapan
{
    [Serializable]
    public class CLIException : Exception
    {
        public string CliMessage
        {
            get { return cliMessage; }
            set
            {
                cliMessage = value;
            }
        }
        private string cliMessage = string.Empty;

        public CLIException()
        {
        }

        /// <summary>
        /// Keeps the CLI output apart from the base message; the parameterless constructor leaves
        /// CliMessage as an empty string.
        /// </summary>
        public CLIException(string message, string cliOutput) : base(message)
        {
            cliMessage = cliOutput;
        }
    }

    public class NetJapanProduct
    {
        public string Version
        {
            get { return version; }
            set
            {
                version = value;
            }
        }

        public string ProductName
        {
            get { return productName; }
            set
            {
                productName = value;
            }
        }

        public int RemainingLicenseInDays
        {
            get { return remainingLicenseInDays; }
            set
            {
                remainingLicenseInDays = value;
            }
        }

        public List<BackupJob> Jobs
        {
            get { return jobs; }
            set
            {
                jobs = value;
            }
        }

        private string version = string.Empty;
        private string productName = string.Empty;
        /// <summary>
        /// Stays -1 until assigned, so an unset record never reads as 0 remaining days.
        /// </summary>
        private int remainingLicenseInDays = -1;
        /// <summary>
        /// Starts empty, so Jobs is non-null unless a caller assigns null.
        /// </summary>
        private List<BackupJob> jobs = new List<BackupJob>();
    }

    public enum BackupState
    {
        /// <summary>
        /// Alias of OK, so both are 0, Warning is 1 and Failed is 2.
        /// </summary>
        Success = OK,
        OK = 0,
        Warning,
        Failed
    }
}   // end namespace QuaneVex.Client.MAB.NetJapan
