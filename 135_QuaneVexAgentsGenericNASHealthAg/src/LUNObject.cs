/*
 * Holds one LUN row as read by LunHelper. The string fields keep the device's text unchanged.
 * UsedPercent is computed from a percentage column, and Capacity falls back to "-1" when it cannot
 * be read.
 */
namespace QuaneVex.Agents.GenericNASHealthAgent
{
    public class LUNObject
    {
        private string id;
        private string description;
        
        private string state;
        private string backupState;
        /// <summary>
        /// LunHelper stores 100 minus the device's percentage column here; for example, 30 becomes
        /// 70.
        /// </summary>
        private int usedPercent;

        /// <summary>
        /// Raw device text, or "-1" when the capacity column could not be read.
        /// </summary>
        private string capacity;
        private string mapped;

        /// <summary>
        /// LunHelper never sets this, so it stays false unless another caller sets it.
        /// </summary>
        private bool isOk;      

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
        public string BackupState
        {
            get { return backupState; }
            set { backupState = value; }
        }
        public int UsedPercent
        {
            get { return usedPercent; }
            set { usedPercent = value; }
        }
        public string Capacity
        {
            get { return capacity; }
            set { capacity = value; }
        }
        public string Mapped
        {
            get { return mapped; }
            set { mapped = value; }
        }
        public string Id
        {
            get { return id; }
            set { id = value; }
        }
        public bool IsOk
        {
            get { return isOk; }
            set { isOk = value; }
        }

    }
}
