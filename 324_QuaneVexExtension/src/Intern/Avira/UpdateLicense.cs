/*
 * Fetches the license key file from the license API and applies it to an existing installation.
 * DownloadKeyFile sends the hex form of the MD5 stored in the avlicense file (empty when forced or
 * absent) plus the current license expiry. It writes a 200 response body to the key file in the
 * temp directory. PerformUpdate runs avcenter.exe with that key, and UpdateLicenseHashFile stores
 * the key's MD5 for the next check. Execute chains these steps and deletes the key afterwards.
 * InstallAvira reuses DownloadKeyFile, MasterKeyPath and the hash methods during a fresh install.
 */
using log4net;
using System;
using System.Net;
using System.Reflection;
using QuaneVex.Extension.Command;
using QuaneVex.Extension.Notifications;
using QuaneVex.Extension.Notifications.Avira;
using Newtonsoft.Json;
using System.IO;
using QuaneVex.Extension.Handler.Avira.WMI;
using QuaneVex.Extension.WinApiProcess;
using QuaneVex.Extension.Intern.Seias;
using RestSharp;

namespace QuaneVex.Extension.Intern.Avira
{
    class UpdateLicense : ICommand
    {
        static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static readonly string TmpDirectory = AntiVirusManagementConfig.Instance.AviraTempDir;
        /// <summary>
        /// Lives in the shared temp directory, so InstallAvira's Cleanup removes it too.
        /// </summary>
        public static readonly string MasterKeyPath = Path.Combine(TmpDirectory, "hbedv.key");
        /// <summary>
        /// Outside the temp directory, so the stored hash survives every Cleanup and persists
        /// between runs. It holds raw MD5 bytes.
        /// </summary>
        public static readonly string LicenseHashFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\antivirusmanagement\avlicense");

        private AntiVirusManagementConfig Config;
        /// <summary>
        /// When true, DownloadKeyFile ignores the stored hash and sends an empty one.
        /// </summary>
        private bool Force;

        public event EventHandler<Notification> Notification;
        public CommandState State { get; set; }

        public UpdateLicense(AntiVirusManagementConfig cfg, bool force = false)
        {
            Config = cfg;
            Force = force;
        }

        /// <summary>
        /// Downloads and applies a key when the server offers one; on No Content nothing else
        /// happens. Every path returns false, so the outcome reaches callers only through
        /// notifications. An exception from the download is logged as a warning and swallowed.
        /// </summary>
        public bool Execute()
        {
            try
            {
                logger.Info("Executing avira license update job");

                if (DownloadKeyFile())
                {
                    if (PerformUpdate())
                    {
                        if (Notification != null)
                        {
                            // The expiry is read back from the installed product after the update.
                            Notification(this, new LicenseUpdatedNotification(License_Info.GetLicenseInfo().License_Expiration));
                        }
                    }
                    else
                    {
                        if (Notification != null)
                        {
                            Notification(this, new ErrorNotification(ErrorType.LicenseUpdateError, ""));
                        }
                    }

                    // Runs after both outcomes, so the key file does not stay in the temp
                    // directory.
                    Cleanup();
                }
            }
            catch (Exception)
            {
                logger.Warn("License update failed.");
            }
            return false;
        }

        private void Cleanup()
        {
            logger.Info("Deleting license file");
            if (File.Exists(MasterKeyPath))
            {
                File.Delete(MasterKeyPath);
            }
        }

        public bool DownloadKeyFile()
        {
            var hash = "";

            if (!Force)
            {
                logger.Info("Checking if license update is available");
                if (File.Exists(LicenseHashFilePath))
                {
                    // The raw hash bytes become lowercase hex: {0xAB, 0x01} → "AB-01" → "ab01".
                    hash = BitConverter.ToString(File.ReadAllBytes(LicenseHashFilePath)).Replace("-", "").ToLower();
                }
            }
            else
            {
                logger.Info("Forcing license download");
            }

            DateTime? license_Expiration;

            try
            {
                // Only the first eight characters are parsed, as yyyyMMdd. A string that does not
                // parse gives null. A shorter string makes Substring throw, which, like missing
                // license info, ends in the catch and also gives null.
                if (DateTime.TryParseExact(License_Info.GetLicenseInfo().License_Expiration.Substring(0, 8), "yyyyMMdd", null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsedDateTime))
                {
                    license_Expiration = parsedDateTime;
                }
                else
                {
                    license_Expiration = null;
                }
                    
            }
            catch (Exception)
            {
                logger.Warn("No license expiration date found.");
                license_Expiration = null;
            }

            IRestResponse resp = ApiClient.GetLicenseFile(Config, hash, license_Expiration);

            // 200 writes the body as the key file and returns true, and 204 returns false. Any
            // other status is logged and thrown as a WebException, which makes InstallAvira abort.
            if (resp.StatusCode == HttpStatusCode.OK)
            {
                CreateLicenseFile(resp.RawBytes);
                return true;
            }
            else if (resp.StatusCode == HttpStatusCode.NoContent)
            {
                logger.Info("No license update available.");
                return false;
            }

            logger.Error("Response Error from server for \"Update License\": " + ((int)resp.StatusCode).ToString() + " " + resp.StatusDescription);
            throw new WebException("Response Error from server for \"Update License\": " + ((int)resp.StatusCode).ToString() + " " + resp.StatusDescription);
        }

        private void CreateLicenseFile(byte[] rawBytes)
        {
            // Recreates the temp directory, since an earlier Cleanup may have deleted it.
            if (!Directory.Exists(TmpDirectory))
            {
                Directory.CreateDirectory(TmpDirectory);
            }

            File.WriteAllBytes(MasterKeyPath, rawBytes);
        }

        /// <summary>
        /// Finds the install path through Product_Info, then runs avcenter.exe with /UPDATELICENSE
        /// pointing at the key file. It waits up to 180,000 ms (3 minutes) and kills the process
        /// after that. The hash is stored and true returned whether the process exited or was
        /// killed. False comes only when no install path or avcenter.exe is found, or on an
        /// exception; each of these also raises an ErrorNotification.
        /// </summary>
        public bool PerformUpdate()
        {
            try
            {
                logger.Info("Updating avira license");

                var programPath = Product_Info.GetProductInfo().Install_Path;

                if (programPath != null)
                {
                    var avCenterPath = Path.Combine(programPath, "avcenter.exe");

                    if (File.Exists(avCenterPath))
                    {
                        logger.Info($"Avira installation found in: {programPath}");

                        var updateProcess = WrappedProcess.StartDetached(
                        $@"{avCenterPath} /UPDATELICENSE=""{MasterKeyPath}""",
                        null);

                        logger.Info("Waiting 3 minutes for license update to complete");
                        updateProcess.WaitForExit(180000);

                        if (!updateProcess.HasExited())
                        {
                            logger.Info("License update wait time exceeded. Stopping license update process.");
                            updateProcess.Kill();

                            logger.Warn("License update process killed");
                        }
                        else
                        {
                            logger.Info("License update process has ended");
                        }

                        // Needs the key file to still exist. CalculateHash throws otherwise, and
                        // the catch turns that into false.
                        UpdateLicenseHashFile(CalculateHash());

                        logger.Info("Avira license update finished");

                        return true;
                    }
                    else
                    {
                        logger.Warn("avcenter.exe not found");
                    }
                }

                if (Notification != null)
                {
                    Notification(this, new ErrorNotification(ErrorType.LicenseUpdateError, "Avira not installed, license update aborted."));
                }
                logger.Warn("Avira not installed, license update aborted.");
                return false;

            }
            catch (Exception e)
            {
                const string message = "Exception thrown during license update.";
                logger.Error(message, e);
                if (Notification != null)
                {
                    Notification(this, new ErrorNotification(ErrorType.LicenseUpdateError, message));
                }
                return false;
            }
        }

        /// <summary>
        /// Writes the raw 16-byte MD5 as is; DownloadKeyFile reads it back and hex-encodes it.
        /// </summary>
        public void UpdateLicenseHashFile(byte[] hash)
        {
            logger.Info("Updating license hash file");
            EnsureAvManagementDirExists();

            File.WriteAllBytes(LicenseHashFilePath, hash);

            logger.Info("Wrote license hash to disk");
        }

        /// <summary>
        /// Creates the data directory that holds the hash file, because File.WriteAllBytes does not
        /// create missing directories.
        /// </summary>
        public static void EnsureAvManagementDirExists()
        {
            string directory = Path.GetDirectoryName(LicenseHashFilePath);
            if (!Directory.Exists(directory))
            {
                logger.Info("Creating missing avManagement data directory.");
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// MD5 of the key file's bytes. It throws ArgumentException when the key is missing, so it
        /// must be called before anything deletes the temp directory.
        /// </summary>
        public byte[] CalculateHash()
        {
            if (File.Exists(MasterKeyPath))
            {
                var hash = System.Security.Cryptography.MD5.Create().ComputeHash(File.ReadAllBytes(MasterKeyPath));
                logger.Info($"Calculated license hash: {BitConverter.ToString(hash)}");
                return hash;
            }
            else
            {
                logger.Warn("Calculating license hash failed. File does not exist");
                throw new ArgumentException("License file missing.");
            }
        }
    }
}
