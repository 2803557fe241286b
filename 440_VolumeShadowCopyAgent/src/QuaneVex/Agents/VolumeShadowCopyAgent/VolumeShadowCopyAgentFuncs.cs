/*
 * Checks Volume Shadow Copy health through WMI. getVSSHealth reads every Win32_ShadowCopy entry
 * and keeps the newest install date per source volume. It then lists local disk volumes that have
 * a drive letter and reports, for each volume not in the ignore list, whether a shadow exists and
 * is newer than now minus minDays. Per-volume items, an aggregate value and a readable message are
 * written into the Result it is given, and that same object is returned. checkShadowCopyExist and
 * getRemoteWriters query the same WMI classes for configuration discovery and remote data.
 */
using log4net;

using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text;

namespace QuaneVex.Agents.VolumeShadowCopyAgent
{
    public class VolumeShadowCopyAgentFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VolumeShadowCopyAgent));

        /// <summary>
        /// Mutates and returns the passed-in result. The state it sets only ever moves to Error,
        /// and the volume pass runs only if the state is still OK after the shadow pass.
        /// </summary>
        public Result getVSSHealth(string ignoredWritersRAW, int minDays, Result result)
        {
            StringBuilder message = new StringBuilder();
            // Parsed before the try, so an exception here propagates to execute.
            var ignoredVolumeList = OCCRemoteListParser.parseRemoteList(ignoredWritersRAW);
            message.AppendLine("Volume Shadow Copy Overview");
            message.AppendLine("-----------------------------------");
            try
            {
                List<WMIVolume> vssVolumeList = new List<WMIVolume>();
                // Key is the shadow copy's VolumeName, and the value is the newest install date as
                // a current-culture string. The volume pass looks entries up by a volume's
                // DeviceID.
                Dictionary<string, string> shadowVolumeList = new Dictionary<string, string>();
                try // shadow storage is an own protocol and can fail or do not exist at all
                {
                    // Any failure in this loop goes to the catch below and skips the volume pass.
                    // Examples are an entry whose property Value is null (ToString throws) or a
                    // date that fails ParseExact.
                    using (ManagementObjectSearcher volumeShadowSearcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM Win32_ShadowCopy"))
                    {
                        foreach (ManagementObject volume in volumeShadowSearcher.Get())
                        {
                            WMIShadowVolume shadowVolumeItem = new WMIShadowVolume();
                            shadowVolumeItem.VolumeName = volume.Properties["VolumeName"].Value.ToString();
                            shadowVolumeItem.InstallDate = volume.Properties["InstallDate"].Value.ToString();
                            // WMI datetime text carries fractional seconds and a UTC offset after
                            // the dot. Keeping only the part before it leaves the 14 digits
                            // ParseExact expects, and the time is taken as written, with no offset
                            // applied.
                            shadowVolumeItem.InstallDate = shadowVolumeItem.InstallDate.Split('.')[0];
                            CultureInfo provider = CultureInfo.InvariantCulture;
                            DateTime shadowDate = DateTime.ParseExact(shadowVolumeItem.InstallDate, "yyyyMMddHHmmss", provider);
                            // Stored as a current-culture string and later re-read with
                            // DateTime.Parse, which uses the same culture, so the value
                            // round-trips.
                            shadowVolumeItem.InstallDate = shadowDate.ToString();

                            // Several shadows of one volume collapse to a single entry. A later
                            // date replaces the stored one, while an equal or earlier date leaves
                            // it, so only the newest shadow is judged.
                            if (shadowVolumeList.ContainsKey(shadowVolumeItem.VolumeName))
                            {
                                string tmpShadow = string.Empty;
                                shadowVolumeList.TryGetValue(shadowVolumeItem.VolumeName, out tmpShadow);
                                DateTime tmpShadowDate = DateTime.Parse(tmpShadow);
                                if (shadowDate > tmpShadowDate)
                                {
                                    shadowVolumeList.Remove(shadowVolumeItem.VolumeName);
                                    shadowVolumeList.Add(shadowVolumeItem.VolumeName, shadowVolumeItem.InstallDate);
                                }
                            }
                            else
                            {
                                shadowVolumeList.Add(shadowVolumeItem.VolumeName, shadowVolumeItem.InstallDate);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Setting Error here makes the check below false, so volumes are not
                    // enumerated and only this error is reported.
                    result.addValue("unknownShadowErr", new ResultValue(ResultState.Error));
                    message.AppendLine("--ERROR: WMI Shadow information not available!");
                    result.State = ResultState.Error;
                }

                if (result.State == ResultState.OK)
                {
                    // DriveType=3 is Win32_Volume's local disk code. Volumes without a drive
                    // letter are excluded as well. A DriveType that fails int.Parse ends in the
                    // outer catch as unknownErr.
                    using (ManagementObjectSearcher volumeSearcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM win32_volume Where DriveLetter IS NOT NULL AND DriveType=3"))
                    {
                        foreach (ManagementObject volume in volumeSearcher.Get())
                        {
                            string deviceId = volume.Properties["DeviceID"].Value.ToString();
                            string driveLetter = volume.Properties["DriveLetter"].Value.ToString();
                            int driveType = int.Parse(volume.Properties["DriveType"].Value.ToString());

                            WMIVolume vssVolumeItem = new WMIVolume();
                            vssVolumeItem.DeviceID = deviceId;
                            vssVolumeItem.DriveLetter = driveLetter;
                            vssVolumeItem.DriveType = driveType;
                            vssVolumeList.Add(vssVolumeItem);
                        }
                    }

                    List<ResultValue> shadowResultList = new List<ResultValue>();
                    {
                        int successCounter = 0;
                        foreach (WMIVolume volume in vssVolumeList)
                        {
                            // The ignore list is matched against the drive letter string, not the
                            // DeviceID. Ignored volumes add neither an item nor a message line.
                            if (!ignoredVolumeList.Contains(volume.DriveLetter))
                            {
                                message.AppendLine("--Volume with ID " + volume.DeviceID);
                                if (shadowVolumeList.ContainsKey(volume.DeviceID))
                                {
                                    ResultValue tmpResValue = new ResultValue(ResultState.Unknown);
                                    tmpResValue.addValue("volumeState", ResultState.OK);
                                    message.AppendLine("----OK: Shadow exist on " + volume.DriveLetter);
                                    tmpResValue.addValue("volume", volume.DriveLetter);
                                    // The threshold is now minus minDays. With minDays 3, a newest
                                    // shadow 2 days old passes and one 4 days old is too old. With
                                    // 0, only a shadow dated after the current instant would pass.
                                    DateTime tmpMinDate = DateTime.Now;
                                    tmpMinDate = tmpMinDate.AddDays(minDays * -1);

                                    string tmpDate = string.Empty;
                                    shadowVolumeList.TryGetValue(volume.DeviceID, out tmpDate);
                                    DateTime tmpParsedDate = DateTime.Parse(tmpDate);

                                    // The comparison is strict, so a shadow exactly at the
                                    // threshold counts as too old.
                                    if (tmpParsedDate > tmpMinDate)
                                    {
                                        successCounter++;
                                        tmpResValue.addValue("dateState", ResultState.OK);
                                        message.AppendLine("----OK: Installation Date " + tmpParsedDate.ToString() + "is ok");
                                    }
                                    else
                                    {
                                        tmpResValue.addValue("dateState", ResultState.Error);
                                        message.AppendLine("----ERROR: Installation Date " + tmpParsedDate.ToString() + "is to old");
                                    }
                                    tmpResValue.addValue("name", volume.DeviceID);
                                    tmpResValue.addValue("installDate", tmpParsedDate.ToString());
                                    shadowResultList.Add(tmpResValue);
                                }
                                else
                                {
                                    // A volume without a shadow still gets a full item, using
                                    // Error states and N/A placeholders.
                                    ResultValue tmpResValue = new ResultValue(ResultState.Error);
                                    tmpResValue.addValue("volumeState", ResultState.Error);
                                    tmpResValue.addValue("volume", volume.DriveLetter);
                                    tmpResValue.addValue("dateState", ResultState.Error);
                                    tmpResValue.addValue("installDate", "N/A");
                                    tmpResValue.addValue("name", "N/A");
                                    message.AppendLine("----ERROR: Missing Shadow for Volume " + volume.DriveLetter);
                                    shadowResultList.Add(tmpResValue);
                                }
                            }
                        }

                        // The list holds one item per checked volume, so it is empty when there
                        // are no lettered local disks or all of them are ignored. That case is
                        // reported as noShadowFnd.
                        if (shadowResultList.Count > 0)
                        {
                            ResultValue shadoOOVal = null;
                            // OK only if every checked volume passed both existence and age. For
                            // example, 3 items with successCounter 2 make both the aggregate and
                            // the whole result Error.
                            if (shadowResultList.Count == successCounter)
                            {
                                shadoOOVal = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                shadoOOVal = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                            }
                            shadoOOVal.addValue("succCnt", successCounter);
                            shadowResultList.ForEach(items => shadoOOVal.addValue("items", items));
                            result.addValue("shadow", shadoOOVal);
                        }
                        else
                        {
                            result.addValue("noShadowFnd", new ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                            message.AppendLine("--ERROR: no Shadow was found");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the shadow pass, such as the volume query. The message
                // built so far is kept and this line is appended.
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                log4.Debug("--ERROR in get Volume Shadow Copy Agent: ", ex);
                message.AppendLine("--ERROR in get Volume Shadow Copy Agent");
            }

            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Same query and mapping as the volume pass in getVSSHealth, but exceptions propagate to
        /// getRemoteWriters.
        /// </summary>
        private List<WMIVolume> getVSSVolumes()
        {
            List<WMIVolume> vssVolumeList = new List<WMIVolume>();
            using (ManagementObjectSearcher volumeSearcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM win32_volume Where DriveLetter IS NOT NULL AND DriveType=3"))
            {
                foreach (ManagementObject volume in volumeSearcher.Get())
                {
                    string deviceId = volume.Properties["DeviceID"].Value.ToString();
                    string driveLetter = volume.Properties["DriveLetter"].Value.ToString();
                    int driveType = int.Parse(volume.Properties["DriveType"].Value.ToString());

                    WMIVolume vssVolumeItem = new WMIVolume();
                    vssVolumeItem.DeviceID = deviceId;
                    vssVolumeItem.DriveLetter = driveLetter;
                    vssVolumeItem.DriveType = driveType;
                    vssVolumeList.Add(vssVolumeItem);
                }
            }

            return vssVolumeList;
        }

        /// <summary>
        /// Returns true when Win32_ShadowCopy yields at least one entry. Each entry's properties
        /// are read, so a null Value throws to the caller instead of producing false.
        /// </summary>
        public bool checkShadowCopyExist()
        {
            bool shadowExist = false;
            List<WMIShadowVolume> shadowVolumeList = new List<WMIShadowVolume>();
            using (ManagementObjectSearcher volumeShadowSearcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM Win32_ShadowCopy"))
            {
                foreach (ManagementObject volume in volumeShadowSearcher.Get())
                {
                    WMIShadowVolume shadowVolumeItem = new WMIShadowVolume();
                    shadowVolumeItem.VolumeName = volume.Properties["VolumeName"].Value.ToString();
                    shadowVolumeItem.InstallDate = volume.Properties["InstallDate"].Value.ToString();
                    shadowVolumeList.Add(shadowVolumeItem);
                }
            }

            if (shadowVolumeList.Count > 0)
            {
                shadowExist = true;
            }
            else
            {
                shadowExist = false;
            }

            return shadowExist;
        }

        /// <summary>
        /// Maps drive letter to DeviceID. Any exception, including a duplicate key rejected by
        /// Dictionary.Add, is swallowed, and the entries added before it are returned.
        /// </summary>
        public Dictionary<string, string> getRemoteWriters()
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            try
            {
                List<WMIVolume> vssVolumes = getVSSVolumes();
                foreach (WMIVolume volume in vssVolumes)
                {
                    ret.Add(volume.DriveLetter, volume.DeviceID);
                }
            }
            catch (Exception)
            {
            }

            return ret;
        }
    }
}
