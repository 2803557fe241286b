/*
 * Describes one physical disk through public fields, formats them as a one-line summary and
 * reports whether its error counters are positive.
 */
using System;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.AdaptecRaidControllerAgent
{
    public class PhysicalDevice
    {
        public string state = string.Empty;
        /// <summary>
        /// Counters default to -1, and text fields default to "N/A" or empty.
        /// </summary>
        public int smartWarnings = -1;
        public bool smartErrorFlag;
        public string reportedLocation = String.Empty;
        public int temp = -1;
        public bool ssd;
        public int mediaErrors = -1;
        public int abortedCommands = -1;
        public string model = "N/A";
        public string serialNumber = "N/A";
        public string vendor = "N/A";

        /// <summary>
        /// The summary line leaves out reportedLocation, ssd and vendor.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format(
                "PD {0}, {1}: State {2}, SMART FLAG: {3} (warn: {4}), Temp: {5}, MediaErr: {6}, AbortCmd: {7}",
                model, serialNumber, state, smartErrorFlag, smartWarnings, temp, mediaErrors, abortedCommands));
            return sb.ToString();
        }

        public bool hasMediaErrors()
        {
            // Only a count above zero returns true, so the -1 default reads as no errors.
            return mediaErrors > 0;
        }

        public bool hasAbortedCommands()
        {
            return abortedCommands > 0;
        }
    }
}
