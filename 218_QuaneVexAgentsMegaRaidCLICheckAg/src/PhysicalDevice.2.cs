/*
 * Holds one device's readings (an ID, two error counts, a firmware state string, a temperature and
 * two more counters) as read-write properties over private fields. No property validates or
 * converts anything: each getter returns its field and each setter stores the value as given.
 */
namespace QuaneVex.Agents.MegaRaidCLICheckAgent
{
    public class PhysicalDevice
    {
        /// <summary>
        /// Setters accept any int, including negatives, so range checks must happen wherever these
        /// values are filled in or read.
        /// </summary>
        public int DevID
        {
            get
            {
                return devID;
            }

            set
            {
                devID = value;
            }
        }
        public int MediaErrorCount
        {
            get
            {
                return mediaErrorCount;
            }

            set
            {
                mediaErrorCount = value;
            }
        }
        public int OtherErrorCount
        {
            get
            {
                return otherErrorCount;
            }

            set
            {
                otherErrorCount = value;
            }
        }
        /// <summary>
        /// Returns null until a value is assigned, so callers comparing or trimming it must allow
        /// for that.
        /// </summary>
        public string FirmwareState
        {
            get
            {
                return firmwareState;
            }

            set
            {
                firmwareState = value;
            }
        }
        public int Temperature
        {
            get
            {
                return temperature;
            }

            set
            {
                temperature = value;
            }
        }
        public int ShieldCounter
        {
            get
            {
                return shieldCounter;
            }

            set
            {
                shieldCounter = value;
            }
        }
        public int SmartAlertFlagged
        {
            get
            {
                return smartAlertFlagged;
            }

            set
            {
                smartAlertFlagged = value;
            }
        }
        private int devID;
        private int mediaErrorCount;
        private int otherErrorCount;
        private string firmwareState;
        private int temperature;
        /// <summary>
        /// These two start at -1, unlike the other ints, which start at 0. A reader gets -1 from
        /// them only if the setter was never called or was explicitly given -1.
        /// </summary>
        private int shieldCounter = -1;
        private int smartAlertFlagged = -1;
    }
}
