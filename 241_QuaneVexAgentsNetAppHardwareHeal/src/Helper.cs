/*
 * Plain data records for storage checks. Raid holds one RAID or plex entry with its name, status
 * and size figures. EnclosureInfo holds text fields for a shelf's temperature, power supply, fan
 * and element errors. Neither type has logic, so every value comes from whoever fills it in.
 */
namespace QuaneVex.Agents.NetAppHardwareHealthAgent
{
    public class Raid
    {
        private string diskName = string.Empty;

        private string plexName = string.Empty;

        /// <summary>
        /// Starts at -1, which lies outside the 1 to 6 range of the RaidState values, so an unset
        /// status differs from each of them.
        /// </summary>
        private int status = -1;

        private int usedMB = 0;

        private double totalGB = 0;

        private double freeSpaceGB = 0;

        /// <summary>
        /// Defaults to 100 and is never recomputed from TotalGB or FreeSpaceGB, so it stays at 100
        /// unless it is set along with the sizes.
        /// </summary>
        private double percentFree = 100;

        public string DiskName
        {
            get { return diskName; }
            set { diskName = value; }
        }

        public string PlexName
        {
            get { return plexName; }
            set { plexName = value; }
        }

        public int Status
        {
            get { return status; }
            set { status = value; }
        }

        public int UsedMB
        {
            get { return usedMB; }
            set { usedMB = value; }
        }

        public double TotalGB
        {
            get { return totalGB; }
            set { totalGB = value; }
        }

        public double FreeSpaceGB
        {
            get { return freeSpaceGB; }
            set { freeSpaceGB = value; }
        }

        public double PercentFree
        {
            get { return percentFree; }
            set { percentFree = value; }
        }
    }

    public class EnclosureInfo
    {
        /// <summary>
        /// Every field starts as an empty string rather than null, so readers can use the values
        /// without null checks.
        /// </summary>
        private string tempWarn = string.Empty;
        private string errPSU = string.Empty;
        private string errElements = string.Empty;
        private string errFan = string.Empty;
        private string tempErr = string.Empty;
        private string errShelf = string.Empty;

        public string TempWarn
        {
            get { return tempWarn; }
            set { tempWarn = value; }
        }

        public string ErrPSU
        {
            get { return errPSU; }
            set { errPSU = value; }
        }

        public string ErrElements
        {
            get { return errElements; }
            set { errElements = value; }
        }

        public string ErrFan
        {
            get { return errFan; }
            set { errFan = value; }
        }

        public string TempErr
        {
            get { return tempErr; }
            set { tempErr = value; }
        }

        public string ErrShelf
        {
            get { return errShelf; }
            set { errShelf = value; }
        }
    }
}
