/*
 * Reads BitLocker state for every encryptable volume that has a drive letter through WMI and turns
 * it into a health report. getBitLockerVolumesViaWMI queries the encryptable volumes and looks up
 * a display name from the matching general volume record. It fills one LockerVolumeInfo per volume
 * with the encryption method, a derived bit rate, and the lock, protection and conversion values.
 * getBitLockerHealth drops names on an ignore list, can set portable volumes aside, grades the
 * rest on bit rate, encryption percentage and protection, and writes per-volume values, a summary
 * and a text message into the caller's Result. getVolumes runs the same query to build a map from
 * volume name to protection status.
 */
using log4net;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Text;

namespace QuaneVex.Agents.BitLockerStatusAgent
{
    /// <summary>
    /// Enumerations for the encrypting methods.
    /// </summary>
    public enum EncryptionMethod
    {
        NO = 0, //Is not encrypted
        /// <summary>
        /// Values are cast straight from the WMI EncryptionMethod integer, so these numbers must
        /// keep matching it; the bit-rate mapping in getBitLockerVolumesViaWMI also tests these
        /// same numbers.
        /// </summary>
        AES_128_MIT_DIFFUSER = 1,
        AES_256_MIT_DIFFUSER = 2,
        AES_128 = 3,
        AES_256 = 4,
        HARDWARE_ENCRYPTION = 5,
        XTS_AES_128 = 6,
        XTS_AES_256 = 7
    }

    /// <summary>
    /// Enumerations for the locking status.
    /// </summary>
    public enum LockStatus
    {
        /// <summary>
        /// Filled by casting the integer that GetLockStatus writes back; it is reported but never
        /// affects health.
        /// </summary>
        UNLOCKED = 0,
        LOCKED = 1
    }

    /// <summary>
    /// Enumerations for the protection status.
    /// </summary>
    public enum ProtectionStatus
    {
        /// <summary>
        /// Cast from the ProtectionStatus property; only PROTECTED passes the health check, so
        /// NO_PROTECTION and UNKNOWN_PROTECTION both grade a volume Critical.
        /// </summary>
        NO_PROTECTION = 0,
        PROTECTED = 1,
        UNKNOWN_PROTECTION = 2
    }

    /// <summary>
    /// Enumerations for the conversion status.
    /// </summary>
    public enum ConversionStatus
    {
        /// <summary>
        /// Cast from the first GetConversionStatus output; an integer outside this list becomes an
        /// unnamed enum value, and DECRYPTION_UNKNOWN is set only when that output cannot be parsed
        /// as an integer.
        /// </summary>
        FULLY_DECRYPTED = 0,
        FULLY_ENCRYPTED = 1,
        ENCRYPTION_IN_PROGRESS = 2,
        DECRYPTION_IN_PROGRESS = 3,
        ENCRYPTION_PAUSED = 4,
        DECRYPTION_PAUSED = 5,
        DECRYPTION_UNKNOWN = 999,
    }

    /// <summary>
    /// Enumerations for the volume type.
    /// </summary>
    public enum VolumeType
    {
        /// <summary>
        /// Cast from the WMI VolumeType property; PortableDataVolume is the type the ignUSB option
        /// sets aside.
        /// </summary>
        OSVolume = 0,
        FixedDataVolume = 1,
        PortableDataVolume = 2,
    }


    /// <summary>
    /// A helper class containing locker informations of a volume
    /// </summary>
    public class LockerVolumeInfo
    {
        /// <summary>
        /// Plain backing fields; volume ends up holding a display name such as "Data (D:)" or just
        /// the drive letter, not the device ID.
        /// </summary>
        private string volume;
        private string size;
        private double cryptedInPercent;
        private EncryptionMethod cryptingMethod;
        private int cryptingBitRate;
        private ProtectionStatus isActiveState;
        private ConversionStatus conState;
        private LockStatus lockState;
        private VolumeType volumeType;

        #region ownProperties
        public string Name
        {
            get
            {
                return volume;
            }
            set
            {
                volume = value;
            }
        }

        public string Size
        {
            get
            {
                return size;
            }
            set
            {
                size = value;
            }
        }

        public double CryptedInPercent
        {
            get
            {
                return cryptedInPercent;
            }
            set
            {
                cryptedInPercent = value;
            }
        }

        public ProtectionStatus IsActiveState
        {
            get
            {
                return isActiveState;
            }
            set
            {
                isActiveState = value;
            }
        }

        public EncryptionMethod CryptingMethod
        {
            get
            {
                return cryptingMethod;
            }
            set
            {
                cryptingMethod = value;
            }
        }

        public LockStatus LockState
        {
            get
            {
                return lockState;
            }
            set
            {
                lockState = value;
            }
        }

        public int CryptingBitRate
        {
            get
            {
                return cryptingBitRate;
            }
            set
            {
                cryptingBitRate = value;
            }
        }

        public ConversionStatus ConState
        {
            get
            {
                return conState;
            }
            set
            {
                conState = value;
            }
        }

        public VolumeType VolumeType
        {
            get
            {
                return volumeType;
            }
            set
            {
                volumeType = value;
            }
        }
        #endregion
    }

    /// <summary>
    /// This class returns all BitLocker volumes
    /// </summary>
    public class BitLockerFuncs
    {
        /// <summary>
        /// Uses the agent class as the logger type, so this class and BitLockerStatusAgent write
        /// through the same log4net logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(BitLockerStatusAgent));

        /// <summary>
        /// Checks the BitLocker state of all volumes and fills the given result.
        /// </summary>
        /// <returns>
        /// The filled result object.
        /// </returns>
        public Result getBitLockerHealth(string ignoredVolumes, int minCrypthMethod, bool ignUSB, Result result)
        {
            // The message is built up step by step and assigned to result.Message at the end, even
            // after an exception, so a failure keeps whatever lines were already written.
            StringBuilder message = new StringBuilder();
            message.AppendLine("BitLocker Health Overview");
            message.AppendLine("-----------------------------------");

            List<string> ignoredNames = new List<string>();
            // Entries are matched exactly against LockerVolumeInfo.Name, which is either "Label
            // (X:)" or the bare drive letter, so the ignore list must use that same form.
            ignoredNames = OCCRemoteListParser.parseRemoteList(ignoredVolumes);

            try
            {
                // Any WMI or parsing failure inside the query propagates here and is handled by
                // the catch below.
                List<LockerVolumeInfo> volumes = getBitLockerVolumesViaWMI();
                List<LockerVolumeInfo> ignoredVolumeList = new List<LockerVolumeInfo>();
                List<ResultValue> volumeValues = new List<ResultValue>();

                if (volumes.Count > 0)
                {
                    int successCount = 0;
                    message.AppendLine("--Volumes");

                    foreach (LockerVolumeInfo volume in volumes)
                    {
                        // Volumes skipped here vanish from the result entirely, whereas portable
                        // volumes skipped below are still listed under ignVol.
                        if (ignoredNames.Contains(volume.Name))
                            continue;

                        // A portable volume is collected for the ignored listing instead of being
                        // graded.
                        if (ignUSB && volume.VolumeType == VolumeType.PortableDataVolume)
                        {
                            ignoredVolumeList.Add(volume);
                            continue;
                        }

                        // isHealthy starts true and is cleared by any failing check: bit rate,
                        // encryption percentage or protection. The lock state never changes it.
                        bool isHealthy = true;
                        ResultValue volumeValue = new ResultValue(ResultState.Info);
                        volumeValue.addValue("name", volume.Name);
                        if (volume.Size != null)
                        {
                            volumeValue.addValue("size", volume.Size);
                        }
                        volumeValue.addValue("cryptedPerc", volume.CryptedInPercent);
                        volumeValue.addValue("cryptedMethodStr", volume.CryptingMethod.ToString());

                        //Crypting bit rate
                        if (minCrypthMethod != -1)
                        {
                            // The value is compared as a bit count: 256 against an AES_128 volume
                            // (bit rate 128) gives 256 > 128 and therefore Critical; 128 against a
                            // 256-bit volume passes. A value of -1 skips the check and records
                            // Info instead.
                            if (minCrypthMethod > volume.CryptingBitRate)
                            {
                                message.AppendLine("----ERROR: Crypting Bit Rate is to low.");
                                volumeValue.addValue("cryptedMethodState", ResultState.Critical);
                                isHealthy = false;
                            }
                            else
                            {
                                message.AppendLine("----OK: Crypting Bit Rate is ok.");
                                volumeValue.addValue("cryptedMethodState", ResultState.Ok);
                            }
                        }
                        else
                        {
                            volumeValue.addValue("cryptedMethodState", ResultState.Info);
                        }

                        message.AppendLine("----Name: " + volume.Name);
                        volumeValue.addValue("conState", volume.ConState.ToString());

                        //Encryption progress
                        if (volume.CryptedInPercent == 100)
                        {
                            // Only an exact 100 passes. A volume at 99.5 percent, or one still
                            // converting, is graded Critical.
                            volumeValue.addValue("cryptedPercState", ResultState.Ok);
                            message.AppendLine("----OK: Volume is encrypted");
                        }
                        else
                        {
                            isHealthy = false;
                            volumeValue.addValue("cryptedPercState", ResultState.Critical);
                            message.AppendLine("----ERROR: Volume is not encrypted");
                        }

                        //Protection status
                        volumeValue.addValue("activeStateStr", volume.IsActiveState.ToString());
                        // Any status other than PROTECTED counts as unhealthy, including
                        // UNKNOWN_PROTECTION.
                        if (volume.IsActiveState != ProtectionStatus.PROTECTED)
                        {
                            isHealthy = false;
                            volumeValue.addValue("activeState", ResultState.Critical);
                            message.AppendLine("----ERROR: State is " + volume.IsActiveState.ToString());
                        }
                        else
                        {
                            volumeValue.addValue("activeState", ResultState.Ok);
                            message.AppendLine("----OK: State is " + volume.IsActiveState.ToString());
                        }

                        //Lock status
                        volumeValue.addValue("lockState", volume.LockState.ToString());
                        // Lock state is logged as information only.
                        message.AppendLine("----INFO: LockState is " + volume.LockState.ToString());

                        if (isHealthy)
                        {
                            successCount++;
                        }
                        volumeValues.Add(volumeValue);
                    }

                    if (volumeValues.Count > 0)
                    {
                        ResultValue volumeOOVal;
                        // Every graded volume must be healthy; for example, 3 graded with 2
                        // healthy gives Critical. The state is only ever raised to Critical here
                        // and never set to Ok, so a healthy run leaves result.State as the caller
                        // created it.
                        if (volumeValues.Count == successCount)
                        {
                            volumeOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            volumeOOVal = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                        }
                        volumeOOVal.addValue("succCnt", successCount);
                        // Every per-volume value is added under the same key "items", so the
                        // summary value carries them as repeated entries.
                        volumeValues.ForEach(item => volumeOOVal.addValue("items", item));
                        result.addValue("bitLockVol", volumeOOVal);
                    }
                    else
                    {
                        // Reached when volumes exist but all of them were removed by the ignore
                        // list or the portable-volume option.
                        result.addValue("noVolumes", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                        message.AppendLine("----ERROR: No Volumes found");
                    }

                    // Lists only the portable volumes set aside by ignUSB, not the volumes skipped
                    // by name, and runs even when nothing was graded.
                    if (ignoredVolumeList.Count > 0)
                    {
                        List<ResultValue> ignoredValues = new List<ResultValue>();
                        message.AppendLine();
                        message.AppendLine("----Ignored Volumes");
                        foreach (LockerVolumeInfo ignoredVolume in ignoredVolumeList)
                        {
                            ResultValue ignoredValue = new ResultValue(ResultState.Info);
                            ignoredValue.addValue("name", ignoredVolume.Name);
                            message.AppendLine("----Name: " + ignoredVolume.Name);
                            ignoredValues.Add(ignoredValue);
                        }
                        ResultValue ignOOVal = new ResultValue(ResultState.Info);
                        ignoredValues.ForEach(item => ignOOVal.addValue("items", item));
                        result.addValue("ignVol", ignOOVal);
                    }
                }
                else
                {
                    // Reached when the query returns no encryptable volume with a drive letter.
                    result.addValue("noVolumes", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                    message.AppendLine("----ERROR: No Volumes found");
                }
            }
            catch (Exception e)
            {
                // Values added before the exception stay in the result; only the failure marker
                // and the Critical state are added here.
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                log4.Debug("--ERROR in get BitLocker Agent: ", e);
            }

            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Returns all BitLocker volumes by using a WMI query.
        /// </summary>
        /// <returns>
        /// A list of LockerVolume objects.
        /// </returns>
        private List<LockerVolumeInfo> getBitLockerVolumesViaWMI()
        {
            List<LockerVolumeInfo> volumeList = new List<LockerVolumeInfo>();

            // Volumes are read from the BitLocker WMI namespace; each returned object supplies
            // both properties and the methods invoked further down.
            using (var bitlockerSearcher = new ManagementObjectSearcher(@"Root\CIMV2\Security\MicrosoftVolumeEncryption", "SELECT * FROM Win32_EncryptableVolume"))
            {
                foreach (ManagementObject lockedVolume in bitlockerSearcher.Get())
                {
                    LockerVolumeInfo bitLockerVolume = new LockerVolumeInfo();

                    // Value is null for volumes without a drive letter, such as a recovery
                    // partition; such a volume is skipped.
                    if (lockedVolume.Properties["DriveLetter"].Value == null)
                    {
                        continue;
                    }
                    // DeviceID is kept only to find this volume's label in the general volume
                    // list; VolumeType is parsed now and assigned at the end.
                    string volume = lockedVolume.Properties["DriveLetter"].Value.ToString();
                    string volID = lockedVolume.Properties["DeviceID"].Value.ToString();
                    int volumeType = int.Parse(lockedVolume.Properties["VolumeType"].Value.ToString());

                    bitLockerVolume.Name = volume;

                    // A complete Win32_Volume query runs again for every encryptable volume. The
                    // loop does not stop at the first match, and when no DeviceID matches, Name
                    // stays the bare drive letter.
                    using (var caption = new ManagementObjectSearcher(@"Root\CIMV2", "SELECT * FROM Win32_Volume"))
                    {
                        foreach (ManagementObject caps in caption.Get())
                        {
                            string winVolID = caps.Properties["DeviceID"].Value.ToString();
                            string volumeLabel = string.Empty;
                            try
                            {
                                // When Label has no value, the ToString call throws and the catch
                                // falls back to the drive letter, so an unlabelled D: is shown as
                                // "D:" rather than " (D:)".
                                volumeLabel = caps.Properties["Label"].Value.ToString() + " (" + volume + ")";
                            }
                            catch (Exception)
                            {
                                volumeLabel = volume;
                            }
                            if (winVolID == volID)
                            {
                                bitLockerVolume.Name = volumeLabel;
                            }
                        }
                    }

                    //Encryption Method
                    int method = int.Parse(lockedVolume.Properties["EncryptionMethod"].Value.ToString());
                    // The cast does not validate, so an unlisted method number is kept as an
                    // unnamed enum value.
                    bitLockerVolume.CryptingMethod = (EncryptionMethod)method;
                    // Bit rate derived from the method number: 0 gives 0, 1, 3 and 6 give 128, and
                    // every other value, including 5 (HARDWARE_ENCRYPTION) and unlisted numbers,
                    // gives 256.
                    if (method == 0)
                        bitLockerVolume.CryptingBitRate = 0;
                    else if (method == 1 || method == 3 || method == 6)
                        bitLockerVolume.CryptingBitRate = 128;
                    else
                        bitLockerVolume.CryptingBitRate = 256;

                    //lockStatus
                    int lockStatus = 0;
                    // InvokeMethod copies the method's output parameters back into this array, so
                    // after the call index 0 holds the lock status; the initial 0 only fills the
                    // slot.
                    object[] lockStatusResult = new Object[] { lockStatus };
                    lockedVolume.InvokeMethod("GetLockStatus", lockStatusResult);
                    bitLockerVolume.LockState = (LockStatus)int.Parse(lockStatusResult[0].ToString());

                    //protectionStatus
                    bitLockerVolume.IsActiveState = (ProtectionStatus)int.Parse(lockedVolume.Properties["ProtectionStatus"].Value.ToString());

                    //conversionStatus
                    int status = -1;
                    int encryptionPercentage = -1;
                    int encryptionFlags = 0;
                    int wipingStatus = 0;
                    int wipingPercentage = 0;
                    int conversionPrecision = 2;
                    // Array positions follow the method's parameter order: after the call index 0
                    // holds the conversion status and index 1 the encryption percentage, while the
                    // last element is passed in as an input.
                    object[] statusResult = new Object[] { status, encryptionPercentage, encryptionFlags, wipingStatus, wipingPercentage, conversionPrecision };
                    lockedVolume.InvokeMethod("GetConversionStatus", statusResult);
                    log4.Debug("crypting in percent " + statusResult[1].ToString());

                    // Values above 100 are scaled down by 100, for example 10000 to 100 and 5050
                    // to 50.5; values up to 100 are kept as they are.
                    double percent = double.Parse(statusResult[1].ToString());
                    if (percent > 100)
                        percent = percent / 100;

                    bitLockerVolume.CryptedInPercent = percent;

                    log4.Debug("ConversionStatus RAW: " + statusResult[0].ToString());
                    try
                    {
                        // An integer that is not a defined ConversionStatus does not throw; only a
                        // failed parse reaches the catch.
                        bitLockerVolume.ConState = (ConversionStatus)int.Parse(statusResult[0].ToString());
                    }
                    catch (Exception)
                    {
                        bitLockerVolume.ConState = ConversionStatus.DECRYPTION_UNKNOWN;
                    }

                    bitLockerVolume.Size = null;
                    // Uses the VolumeType integer parsed earlier, unvalidated like the other
                    // casts.
                    bitLockerVolume.VolumeType = (VolumeType)volumeType;

                    volumeList.Add(bitLockerVolume);

                }

            }

            return volumeList;

        }

        /// <summary>
        /// Gets all bitlocker volumes currently installed.
        /// </summary>
        /// <returns>
        /// A List of LockVolumes.
        /// </returns>
        public Dictionary<string, string> getVolumes()
        {

            // Keys are display names, so two volumes with the same name make Add throw. The empty
            // catch then returns the entries added so far, and any query failure returns an empty
            // map, which getRemoteData reports as no entries found.
            Dictionary<string, string> keyVals = new Dictionary<string, string>();
            try
            {
                List<LockerVolumeInfo> volumes = new List<LockerVolumeInfo>();
                volumes = getBitLockerVolumesViaWMI();
                foreach (LockerVolumeInfo volume in volumes)
                {
                    keyVals.Add(volume.Name, "Status: " + volume.IsActiveState.ToString());
                }

            }
            catch (Exception)
            {
            }

            return keyVals;
        }
    }
}
