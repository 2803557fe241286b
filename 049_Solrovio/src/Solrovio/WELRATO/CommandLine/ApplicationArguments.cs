using Solrovio.BSTOL;
using log4net;
using System;

namespace Solrovio.WELRATO.CommandLine
{
    public class ApplicationArguments
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ApplicationArguments));

        /// <summary>
        /// When specified, WELRATO will be run in scan mode
        /// </summary>
        public string PatchActionFile { get; set; }

        /// <summary>
        /// Defines the file for the output of the WELRATO
        /// </summary>
        public string Output { get; set; }

        /// <summary>
        /// Defines the BDS command
        /// </summary>
        public RunMode Command { get; set; }

        /// <summary>
        /// Defines the BDS Scope (currently only patch is supported)
        /// </summary>
        public RunScope Scope { get; set; }

        /// <summary>
        /// Defines the update ID which should be deleted
        /// </summary>
        public string DeleteObject { get; set; }

        /// <summary>
        /// Defines the external ID, since the client ID can contain any characters
        /// </summary>
        public string JobId { get; set; }

        /// <summary>
        /// Defines the client ID for result output in case of LANOnDemand mode
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Defines the install file for adding software in case of LANOnDemand mode
        /// </summary>
        public string SoftwareInstallFile { get; set; }

        /// <summary>
        /// Defines the scan parameter file for adding software in case of LANOnDemand mode
        /// </summary>
        public string SoftwareScanFile { get; set; }

        /// <summary>
        /// Indicates whether a actual scan should be performed, or the cached WSUS results should be used
        /// </summary>
        public bool AutoScan { get; set; } = false;

        /// <summary>
        /// Write verbose log
        /// </summary>
        public bool Verbose { get; set; } = false;

        /// <summary>
        /// Clear downloaded files in case of any error occurs.
        /// </summary>
        public bool ClearDownloadedFilesOnError { get; set; } = false;

        /// <summary>
        /// Delete remaining downloaded files in days (rolling)
        /// </summary>
        public int DeleteOldDownloads { get; set; } = 0;

        /// <summary>
        /// Timeout for MSW installs
        /// </summary>
        public TimeSpan TimeoutMswInstall { get; set; }

        /// <summary>
        /// String setter used for argument parsing; invalid text falls back to one hour instead of
        /// throwing.
        /// </summary>
        public String TimeoutMswInstallString
        {
            get => TimeoutMswInstall.ToString();
            set => TimeoutMswInstall = ConvertToTimeSpan(value, TimeSpan.FromHours(1));
        }

        /// <summary>
        /// Value of the vbscriptAPI URL branding
        /// </summary>
        public string FileDepotUrl { get; set; }

        /// <summary>
        /// Retention time of downloaded data
        /// </summary>
        public TimeSpan FileDepotRetentionTime { get; private set; }

        /// <summary>
        /// String setter used for argument parsing; invalid text falls back to fourteen days, e.g.
        /// "7.00:00:00" gives seven days.
        /// </summary>
        public String FileDepotRetentionTimeString
        {
            get => FileDepotRetentionTime.ToString();
            set => FileDepotRetentionTime = ConvertToTimeSpan(value, TimeSpan.FromDays(14));
        }

        /// <summary>
        /// Use the FileDepot if baRCT failed like xBS
        /// </summary>
        public bool UseFileDepotFallback { get; set; } = false;

        /// <summary>
        /// Ignore required restart.
        /// </summary>
        public bool IgnoreRequiredReboot { get; set; } = false;

        /// <summary>
        /// Microsoft catalog web request auth header.
        /// </summary>
        public string AuthHeader { get; set; }

        /// <summary>
        /// Path for the software downloads. Has to be given in windows notation.
        /// </summary>
        public string SoftwareDownloadPath { get; set; }

        /// <summary>
        /// Api route to use for downloads.
        /// </summary>
        public string DownloadRoute { get; set; } = "download";

        /// <summary>
        /// Defines the command which should be executed (Scan/Download/Install)
        /// </summary>
        public enum RunMode : int
        {
            /// <summary>
            /// DownloadAndInstall is Download plus Install (4 + 1 = 5).
            /// </summary>
            Scan = 1,
            Install = 2,
            Download = 4,
            DownloadAndInstall = 5,
            /// <summary>
            /// ClearDownloads is 6, so the values cannot be combined as flags.
            /// </summary>
            ClearDownloads = 6
        }

        /// <summary>
        /// Defines the scope which should be executed (Patch/Software/PatchAndSoftware)
        /// </summary>
        public enum RunScope
        {
            Patch = 1,
            Software = 2,
            PatchAndSoftware = 3
        }

        /// <summary>
        /// Maps the command-line mode to the transfer command that the transfer layer understands.
        /// </summary>
        internal TransferCommand ToTransferCommand()
        {
            switch (Command)
            {
                case RunMode.Scan:
                    return TransferCommand.TRANSFER_COMMAND_SCAN;
                case RunMode.Install:
                    return TransferCommand.TRANSFER_COMMAND_INSTALL;
                case RunMode.Download:
                    return TransferCommand.TRANSFER_COMMAND_DOWNLOAD;
                case RunMode.DownloadAndInstall:
                    return TransferCommand.TRANSFER_COMMAND_DOWNLOAD_AND_INSTALL;
                case RunMode.ClearDownloads:
                    return TransferCommand.TRANSFER_COMMAND_CLEAR;
                // An undefined mode is only logged; the returned 0 matches no defined command, so
                // callers must handle it.
                default:
                    _log.Info($"{Command} is not defined");
                    return 0;
            }
        }

        private static TimeSpan ConvertToTimeSpan(string value, TimeSpan defaultValue)
        {
            // TimeSpan.TryParse uses the current culture, e.g. "01:30:00" parses to 90 minutes.
            var success = TimeSpan.TryParse(value, out TimeSpan result);

            if (success)
            {
                return result;
            }
            else
            {
                // Null or empty text also lands here and is logged before the default is used.
                _log.InfoFormat("Ignoring TimeSpan parameter '{0}' because it is not a valid TimeSpan. Using the default ({1})", value, defaultValue.ToString());

                return defaultValue;
            }
        }
    }
}
