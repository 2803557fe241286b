/*
 * Runs the Smart Updates standard scan by launching welrato.exe twice through an elevated
 * PowerShell command. doSUScans wraps the scan so that any failure is logged rather than thrown.
 * startSUStandardScan makes sure scanPrep.cab is present, downloading it for this machine's sensor
 * hub id when it is missing. It then requires the welrato folder and inputScan.json before
 * starting a third-party scan followed by a Windows update scan. downloadAndRenameScanPrepFile
 * downloads to a temporary name and moves the file to scanPrep.cab only after the download
 * reported success.
 */
using log4net;
using QuaneVex.DataTypes.SmartUpdates;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq;
using System.Diagnostics;
using ErrorReportV2.Logic.SEConfig;

namespace ErrorReportV2.Logic
{
    public static class SmartUpdateScaner
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly string SCAN_PREP_FILENAME = "scanPrep.cab";
        private static readonly string INPUT_SCAN_FILE = "inputScan.json";
        /// <summary>
        /// {0} is filled with the sensor hub id read from se3_cc.conf.
        /// </summary>
        private static readonly string SCAN_PREP_URL = "https://config.vendor.example/2/patch/{0}/download";
        /// <summary>
        /// CommonApplicationData is the machine-wide ProgramData folder, so the download lands in a
        /// location shared by all users.
        /// </summary>
        private static readonly string QUANEVEX_DOWNLOAD_PATH = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3", "downloads");

        public static async Task doSUScans()
        {
            log.Info("Starting Smart Updates Scans");
            log.Info("=============================================================================================================================");
            log.Info("Starting Smart Updates Standard Scan");
            try
            {
                // Any exception from the scan, including those thrown for missing files, ends the
                // scan here; only its message is logged.
                await startSUStandardScan();
            }
            catch (Exception ex)
            {
                log.Error("Error while running Smart Updates Standard Scan, Standard Scan is aborted, " + ex.Message);
            }
            log.Info("=============================================================================================================================");
            log.Info("Finished Smart Updates Scans");
        }

        /// <summary>
        /// Downloads scanPrep.cab only if it is missing, then needs the welrato folder and
        /// inputScan.json. It runs the third-party scan before the Windows scan and throws at the
        /// first step that fails, so the later steps are skipped.
        /// </summary>
        private static async Task startSUStandardScan()
        {
            log.Debug("Starting SU Standard Scan");

            // check if scanPrep.cab file exists
            string scanPrepPath = GeneralHelper.getSEDownloadPathFile(SCAN_PREP_FILENAME);
            // A null or empty result from the lookup is treated as the file being absent.
            if (String.IsNullOrEmpty(scanPrepPath))
            {
                log.Debug("No ScanPrep file found");
                // download scanPrep.cab from server
                string sensorHubId = SEConfigHelper.GetSensorHubId();
                if (!await downloadAndRenameScanPrepFile(String.Format(SCAN_PREP_URL, sensorHubId)))
                {
                    throw new Exception("Error while downloading ScanPrep.cab file");
                }

                // The lookup is repeated so the scan continues only once the helper itself finds
                // scanPrep.cab after the download.
                scanPrepPath = GeneralHelper.getSEDownloadPathFile(SCAN_PREP_FILENAME);
                if (String.IsNullOrEmpty(scanPrepPath))
                {
                    throw new Exception("No ScanPrep file found, after download attempt");
                }
            }

            // Both scans launch the executable from this folder, so it is required before either
            // one starts.
            string brctpath = GeneralHelper.getSEWelratoPath();
            if (String.IsNullOrEmpty(brctpath))
            {
                throw new Exception("No welrato directory found");
            }

            string inputScanPath = GeneralHelper.getSEDownloadPathFile(INPUT_SCAN_FILE);
            if (String.IsNullOrEmpty(inputScanPath))
            {
                throw new Exception("No inputScan file found");
            }

            // start third party scan
            if (!GeneralHelper.runPowerShellCommandAsAdmin($"'{brctpath}\\welrato.exe' --command:scan --jobid=DEBUG_SCAN_TP --softwarescanfile={scanPrepPath} --IgnoreRequiredReboot:TRUE --verbose=true"))
            {
                throw new Exception("Error while starting SU third party scan");
            }

            // start windows update scan
            if (!GeneralHelper.runPowerShellCommandAsAdmin($"'{brctpath}\\welrato.exe' --command:scan --jobid=DEBUG_SCAN_WIN --patchactionfile={inputScanPath} --IgnoreRequiredReboot:TRUE --verbose=true"))
            {
                throw new Exception("Error while starting SU windows scan");
            }

            log.Debug("SU Standard Scan finished");
        }

        private static async Task<bool> downloadAndRenameScanPrepFile(string url)
        {
            try
            {
                // Create the QuaneVex download directory in ProgramData
                Directory.CreateDirectory(QUANEVEX_DOWNLOAD_PATH);

                // Downloading to a separate name means a failed download never replaces an
                // existing scanPrep.cab.
                string tempDownloadPath = System.IO.Path.Combine(QUANEVEX_DOWNLOAD_PATH, "download");
                string finalScanPrepPath = System.IO.Path.Combine(QUANEVEX_DOWNLOAD_PATH, "scanPrep.cab");

                // The move happens only when the helper reports success and the file actually
                // exists.
                if (await GeneralHelper.downloadFile(url, tempDownloadPath) && File.Exists(tempDownloadPath))
                {
                    // Delete the existing scanPrep.cab if it exists
                    if (File.Exists(finalScanPrepPath))
                    {
                        // File.Move throws if the target already exists, so the old file is
                        // deleted first.
                        File.Delete(finalScanPrepPath);
                    }

                    // Rename the downloaded file to scanPrep.cab
                    File.Move(tempDownloadPath, finalScanPrepPath);

                    log.Debug("scanPrep.cab downloaded and renamed successfully.");

                    return true;
                }
                else
                {
                    log.Error("Downloaded file not found or could not be renamed.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions such as a failed delete or move are logged and reported as false,
                // which makes the caller throw.
                log.Error("Error while downloading and renaming scanPrep.cab", ex);
            }

            return false;
        }
    }
}
