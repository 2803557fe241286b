/*
 * Reads Synology C2 Backup data from the local machine registry and turns it into values on a
 * Result. The version comes from SOFTWARE\Synology\C2Backup, and the last backup's start, end and
 * status come from C2BackupAgentCustom\LastBackupStatus. ReadSubKeys copies one key's values as
 * strings into a RegistryNameValuePair, and getSynologyC2BackupHealth then scans those pairs by
 * value name. The result is set to Error when a key is missing, when the status is not 2, or when
 * the last end is older than the allowed days. It is never set to OK here, so otherwise the
 * incoming state is kept.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Globalization;
using QuaneVex.DataTypes.Agents;
using Microsoft.Win32;

namespace QuaneVex.Agents.SynologyC2BackupAgent
{
    public class SynologyC2BackupFuncs
    {

        #region Instance vars
        static readonly log4net.ILog log4 =
           log4net.LogManager.GetLogger(typeof(SynologyC2BackupAgent));

        /// <summary>
        /// Becomes Result.Message, and it is recreated at the start of each check so text does not
        /// pile up across calls.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        #endregion


        public Result getSynologyC2BackupHealth(int maxDaysSinceLastBackup, Result result)
        {
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Synology C2 Backup Overview");
            oldMessage.AppendLine("-----------------------------------------------------");


            try
            {
                List<RegistryNameValuePair> keys = new List<RegistryNameValuePair>();
                List<RegistryNameValuePair> keys2 = new List<RegistryNameValuePair>();
                // ReadSubKeys reads only the values stored directly on this key, not its subkeys.
                using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Synology\C2Backup"))
				{
					if (Key != null)
						ReadSubKeys(Key, keys);
				}

                string appVersion = "N/A";
                // Count is 0 only when the key is absent. An existing key with no values still
                // yields one empty pair, so the version is reported as 0.0.0.000.
                if (keys.Count == 0)
                {
                    result.State = ResultState.Error;

                    ResultValue versionInfo = new ResultValue(ResultState.Error);
                    result.addValue("noVersionKey", versionInfo);
                }
                else
                {
                    // A missing value name leaves its part at 0. A non-numeric value makes
                    // int.Parse throw, which goes to the catch below and marks the whole result
                    // Error.
                    int majorVersion = 0,
                        minorVersion = 0,
                        miniVersion = 0,
                        buildVersion = 0;

                    foreach (RegistryNameValuePair rvp in keys)
                    {
                        foreach (KeyValuePair<string, string> pair in rvp.Value)
                        {
                            switch (pair.Key)
                            {
                                case "major_version":
                                    majorVersion = int.Parse(pair.Value.ToString()); 
                                    break;
                                case "minor_version":
                                    minorVersion = int.Parse(pair.Value.ToString());
                                    break;
                                case "mini_version":
                                    miniVersion = int.Parse(pair.Value.ToString());
                                    break;
                                case "build_version":
                                    buildVersion = int.Parse(pair.Value.ToString());
                                    break;

                                default:
                                    break;
                            }
                        }
                    }

                    appVersion = string.Format("{0}.{1}.{2}.{3:D3}",
                        majorVersion, minorVersion, miniVersion, buildVersion);

                    ResultValue versionInfo = new ResultValue(ResultState.Waiting);
                    versionInfo.addValue("version", appVersion);
                    result.addValue("versionInfo", versionInfo);
                }

                using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Synology\C2BackupAgentCustom\LastBackupStatus"))
                {
                    if (Key != null)
                        ReadSubKeys(Key, keys2);
                }

                // As with the version key, this is empty only when the key itself is missing.
                if (keys2.Count == 0)
                {
                    result.State = ResultState.Error;

                    ResultValue noInfo = new ResultValue(ResultState.Error);
                    result.addValue("noBackupKey", noInfo);
                }
                else
                {
                    bool backupWithinMaxAllowedPeriod = true;
                    DateTime backupEnd = DateTime.MinValue;
                    DateTime backupStart = DateTime.MinValue;
                    // Holds the numeric LastBackupStatus. It stays 0 when that value is absent,
                    // and 0 fails the check below because only 2 passes.
                    int backupStateStr = 0;

                    foreach (RegistryNameValuePair rvp in keys2)
                    {
                        foreach (KeyValuePair<string, string> pair in rvp.Value)
                        {
                            switch (pair.Key)
                            {
                                case "LastBackupEndTime":
                                    // Times must match yyyyMMdd HH:mm:ss exactly, on a 24-hour
                                    // clock; any other form throws FormatException, which is
                                    // caught below.
                                    backupEnd = DateTime.ParseExact(pair.Value.ToString(), "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture);
                                    break;
                                case "LastBackupStartTime":
                                    backupStart = DateTime.ParseExact(pair.Value.ToString(), "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture);
                                    break;
                                case "LastBackupStatus":
                                    backupStateStr = int.Parse(pair.Value.ToString());
                                    break;
                                default:
                                    break;
                            }
                        }
                    }

                    // A negative limit skips the age check. With a limit of 3, an end time more
                    // than 72 hours before now fails. A missing end time stays MinValue and fails
                    // for every limit of 0 or more.
                    if (maxDaysSinceLastBackup >= 0)
                    {
                        if (backupEnd < DateTime.Now.AddDays(-maxDaysSinceLastBackup))
                        {
                            backupWithinMaxAllowedPeriod = false;
                        }
                    }

                    ResultValue summary = new ResultValue(ResultState.OK);
                    // Either condition turns both the overall result and this summary to Error,
                    // and 2 is the only accepted status.
                    if (!backupWithinMaxAllowedPeriod || backupStateStr != 2)
                    {
                        result.State = ResultState.Error;
                        summary = new ResultValue(ResultState.Error);
                    }

                    // MinValue marks a time that was not found in the registry and is shown as
                    // N/A. Times that were found are formatted with the current culture.
                    summary.addValue("lastStart", (backupStart == DateTime.MinValue ? "N/A" : backupStart.ToString()));
                    summary.addValue("lastEnd", (backupEnd == DateTime.MinValue ? "N/A" : backupEnd.ToString()));
                    summary.addValue("lastSucc", (backupWithinMaxAllowedPeriod) ? ResultState.OK : ResultState.Error);
                    summary.addValue("lastStateStr", (backupStateStr == 2) ? ResultState.OK : ResultState.Error);

                    result.addValue("backupInfo", summary);
                }
            }
            catch(Exception exc)
            {
                log4.Error("Synology C2 Backup Health, getServiceInformation", exc);
                result.State = ResultState.Error;
                // Values added before the exception stay on the result; for example, versionInfo
                // remains when only the backup key fails to parse.
                oldMessage.AppendLine("--No backup information found");
                result.addValue("noBakcupInfo", new ResultValue(ResultState.Error));
            }

            // The message is assigned on every path, including after an exception.
            result.Message = oldMessage.ToString();
            return result;
        }


        /// <summary>
        /// Builds one pair for the key, converts each value to text with ToString, and appends the
        /// pair to regList even when the key has no values. Path is only set inside the loop, so it
        /// stays empty for a key without values while Name is always set.
        /// </summary>
        private void ReadSubKeys(RegistryKey key, List<RegistryNameValuePair> regList)
        {
            RegistryNameValuePair nvp = new RegistryNameValuePair();

            nvp.Name = key.Name;
            foreach (string kKey in key.GetValueNames())
            {
                object val = key.GetValue(kKey);
                nvp.Value.Add(kKey, val.ToString());

                nvp.Path = key.Name;
            }

            regList.Add(nvp);
        }

    }

    /// <summary>
    /// Holder for one registry key's name, path and map from value name to string value. Value
    /// starts as an empty dictionary, so callers can Add to it directly.
    /// </summary>
    public class RegistryNameValuePair
    {
        private string name = string.Empty;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        Dictionary<string, string> value = new Dictionary<string, string>();
        public Dictionary<string, string> Value
        {
            get { return value; }
            set { this.value = value; }
        }

        private string path = string.Empty;

        public string Path
        {
            get { return path; }
            set { path = value; }
        }
    }
}
