/*
 * Plain data holder for an iSCSI node's identifier, alias and health state; the setters store any
 * value, null included, without checks.
 */
namespace QuaneVex.Agents.EMCStorageSystemHealthAgent
{
    public class EMCIscsiNode
    {
        /// <summary>
        /// Each field starts empty, so a fresh instance reads empty strings, not null.
        /// </summary>
        private string id = string.Empty;
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        private string alias = string.Empty;
        public string Alias
        {
            get { return alias; }
            set { alias = value; }
        }

        private string healthState = string.Empty;
        public string HealthState
        {
            get { return healthState; }
            set { healthState = value; }
        }
    }
}
