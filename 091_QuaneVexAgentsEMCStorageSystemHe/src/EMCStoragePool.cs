/*
 * Plain data holder for a storage pool's identifier, name, total and remaining space, subscription
 * percentage, health state and health detail; the setters store any value unchecked.
 */
namespace QuaneVex.Agents.EMCStorageSystemHealthAgent
{
    public class EMCStoragePool
    {
        private string id = string.Empty;

        /// <summary>
        /// Unlike the other string fields, name has no initializer, so Name reads null until it is
        /// set.
        /// </summary>
        private string name;
        public string Name
        {
           get { return name; }
           set { name = value; }
        }

        /// <summary>
        /// Space values stay strings and nothing here parses them, so their format is whatever the
        /// setter received.
        /// </summary>
        private string totalSpace = string.Empty;
        public string TotalSpace
        {
            get { return totalSpace; }
            set { totalSpace = value; }
        }

        private string remainSpace = string.Empty;
        public string RemainSpace
        {
            get { return remainSpace; }
            set { remainSpace = value; }
        }

        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Reads 0 until a value is set.
        /// </summary>
        private double subScriptionPercent;
        public double SubScriptionPercent
        {
            get { return subScriptionPercent; }
            set { subScriptionPercent = value; }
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

    }
}
