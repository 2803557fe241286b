/*
 * Models reachability per connection: a Reachability names a connection and owns a list of
 * ReachabilityData, each pairing a country name with a health state kept as text.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.NetworkBoxHealthAgent
{
    public class Reachability
    {
        private string connName = "";
        public string ConnName
        {
            get { return connName; }
            set { connName = value; }
        }

        /// <summary>
        /// The list starts empty and is shared by reference through the getter, so entries are
        /// added to it in place.
        /// </summary>
        private List<ReachabilityData> reachabilityDatas = new List<ReachabilityData>();
        public List<ReachabilityData> ReachabilityDatas
        {
            get { return reachabilityDatas; }
            set { reachabilityDatas = value; }
        }
    }

    public class ReachabilityData
    {
        private string countryName = "";
        public string CountryName
        {
            get { return countryName; }
            set { countryName = value; }
        }

        private string healthReachabilityState = "";
        public string HealthState
        {
            get { return healthReachabilityState; }
            set { healthReachabilityState = value; }
        }
    }
}
