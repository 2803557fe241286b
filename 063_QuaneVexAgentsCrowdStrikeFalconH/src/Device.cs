/*
 * Plain data holder for one endpoint as read from the API.
 */
using System;

namespace QuaneVex.Agents.CrowdStrikeFalconHealthAgent
{
    public class Device
    {    
        public string Name { get; set; } = String.Empty;
        public DateTime LastSeen { get; set; } = DateTime.MinValue;
        public DateTime LastSensorUpdate { get; set; } = DateTime.MinValue;
        public string OS { get; set; } = String.Empty;
        /// <summary>
        /// The health check treats 0 and 1 as clients and every other value, including the default
        /// -1, as a server.
        /// </summary>
        public int ProductType { get; set; } = -1;
        public bool AppliedUpdate { get; set; } = false;
        public string Status { get; set; } = string.Empty;
    }
}
