/*
 * Plain data holder for an I/O module's identifier, slot and health state; the setters store any
 * value without checks.
 */
namespace QuaneVex.Agents.EMCStorageSystemHealthAgent
{
    public class EMCIoModule
    {
        /// <summary>
        /// Each field starts as an empty string, so an unset property reads empty, not null.
        /// </summary>
        private string id = string.Empty;
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        private string slot = string.Empty;
        public string Slot
        {
            get { return slot; }
            set { slot = value; }
        }

        private string healthState = string.Empty;
        public string HealthState
        {
            get { return healthState; }
            set { healthState = value; }
        }
    }
}
