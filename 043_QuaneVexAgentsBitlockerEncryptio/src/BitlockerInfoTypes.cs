/*
 * Plain data holders: one carries a volume's name, size, drive letter, encryption, protection,
 * conversion, lock and type values along with a management object, and the other carries an error
 * message. Neither has logic, so callers fill and read every property themselves.
 */
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes;
using QuaneVex.PowerShell;
using QuaneVex.Utilities;
using System.Management;
using System.Management.Automation;

namespace QuaneVex.Agents.BitlockerEncryptionAgent
{
    public class BitlockerVolumeInfo
    {
        public BitlockerVolumeInfo() { }

        /// <summary>
        /// The Name property reads and writes this field. The string fields stay null until a
        /// caller assigns them.
        /// </summary>
        private string volume = null;
        private string size = null;
        private double cryptedInPercent = 0;
        /// <summary>
        /// The enum fields have no initializer, so each starts at its type's default zero value.
        /// </summary>
        private EncryptionMethod cryptingMethod;
        private int cryptingBitRate = 0;
        private ProtectionStatus isActiveState;
        private ConversionStatus conState;
        private LockStatus lockState;
        private VolumeType volumeType;
        /// <summary>
        /// mObject returns and stores this reference unchecked, so it stays null until set.
        /// </summary>
        private ManagementObject managementObject;
        private string driveLetter = null;

        public string Name { get => volume; set => volume = value; }
        public string Size { get => size; set => size = value; }
        public double CryptedInPercent { get => cryptedInPercent; set => cryptedInPercent = value; }
        public ProtectionStatus IsActiveState { get => isActiveState; set => isActiveState = value; }
        public EncryptionMethod CryptingMethod { get => cryptingMethod; set => cryptingMethod = value; }
        public LockStatus LockState { get => lockState; set => lockState = value; }
        public int CryptingBitRate { get => cryptingBitRate; set => cryptingBitRate = value; }
        public ConversionStatus ConState { get => conState; set => conState = value; }
        public VolumeType VolumeType { get => volumeType; set => volumeType = value; }
        public ManagementObject mObject { get => managementObject; set => managementObject = value; }
        public string DriveLetter { get => driveLetter; set => driveLetter = value; }

    }

    public class BitlockerEnableStatus
    {
        /// <summary>
        /// ErrorInfo starts as an empty string rather than null, though a caller may still assign
        /// null through the setter.
        /// </summary>
        private string errorInfo = string.Empty;
        public string ErrorInfo { get => errorInfo; set => errorInfo = value; }


    }
}
