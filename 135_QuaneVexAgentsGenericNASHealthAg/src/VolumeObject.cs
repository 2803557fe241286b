/*
 * Holds one volume's state. Its text fields keep the device's values, FreeSpacePerc is a number,
 * and IsOk is a verdict flag. IgnoreUnknown and AlertMissing are fixed when the object is built
 * and are read-only. Every other property can be set freely afterwards.
 */
namespace QuaneVex.Agents.GenericNASHealthAgent
{
    public class VolumeObject
    {
        /// <summary>
        /// By default unknown states are not ignored and missing items are alerted.
        /// </summary>
        public VolumeObject(bool ignoreUnknown = false, bool  alertMissing = true)
        {
            this.ignoreUnknown = ignoreUnknown;
            this.alertMissing = alertMissing;
        }

        private string capacity;
        private string capacityRaw;
        /// <summary>
        /// description, state and stateStr start as empty strings, not null. The other string
        /// fields stay null until they are set.
        /// </summary>
        private string description = string.Empty;
        private string free;
        private string freeRaw;
        /// <summary>
        /// 0.0 until set.
        /// </summary>
        private double freePerc;
        private string id;
        /// <summary>
        /// false until set.
        /// </summary>
        private bool isOk;
        private bool isRaid;
        private string state = string.Empty;	
        private string stateStr = string.Empty;
        private bool ignoreUnknown;
        private bool alertMissing;
        
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string State
        {
            get { return state; }
            set { state = value; }
        }

        public string StateStr
        {
            get { return stateStr; }
            set { stateStr = value; }
        }

        public string FreeSpace
        {
            get { return free; }
            set { free = value; }
        }

        public string FreeSpaceRaw
        {
            get { return freeRaw; }
            set { freeRaw = value; }
        }

        public double FreeSpacePerc
        {
            get { return freePerc; }
            set { freePerc = value; }
        }

        public string Capacity
        {
            get { return capacity; }
            set { capacity = value; }
        }

        public string CapacityRaw
        {
            get { return capacityRaw; }
            set { capacityRaw = value; }
        }

        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        public bool IsRaid
        {
            get { return isRaid; }
            set { isRaid = value; }
        }

        public bool IsOk
        {
            get { return isOk; }
            set { isOk = value; }
        }

        public bool IgnoreUnknown
        {
            get { return ignoreUnknown;}
        } 

        public bool AlertMissing
        {
            get { return alertMissing; }
        }
    }
}
