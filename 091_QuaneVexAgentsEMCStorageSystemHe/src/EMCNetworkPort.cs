/*
 * Plain data holder for a network port's identifier, health state, health detail and operational
 * state, all kept as strings with unchecked setters.
 */
namespace QuaneVex.Agents.EMCStorageSystemHealthAgent
{
    public class EMCNetworkPort
    {
        private string id = string.Empty;
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        private string healthState = string.Empty;
        public string HealthState
        {
            get { return healthState; }
            set { healthState = value; }
        }

        private string healthDetail = string.Empty;
        public string HealthDetail
        {
            get { return healthDetail; }
            set { healthDetail = value; }
        }

        /// <summary>
        /// Operational state is a separate string from health state, and nothing here ties the two
        /// together or validates either.
        /// </summary>
        private string operationalState = string.Empty;
        public string OperationalState
        {
            get { return operationalState; }
            set { operationalState = value; }
        }
    }
}
