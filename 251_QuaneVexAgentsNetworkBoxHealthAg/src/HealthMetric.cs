/*
 * Gathers a box's resource figures as text: CPU load over one and ten minutes, disk, memory and
 * swap sizes, uptime and update info. It also holds a count of ignored services and a list of
 * per-service health entries. Nothing here parses, converts or checks values, so each setter
 * stores what it is given and each getter returns it unchanged.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.NetworkBoxHealthAgent
{
    public class HealthMetric
    {
        /// <summary>
        /// CPU and size figures are strings, so any arithmetic or comparison needs the consumer to
        /// parse them first; an empty string means not yet set.
        /// </summary>
        private string cpu_usage_lastMin = "";
        public string Cpu_usage_lastMin
        {
            get { return cpu_usage_lastMin; }
            set { cpu_usage_lastMin = value; }
        }

        private string cpu_usage_lastTenMin = "";
        public string Cpu_usage_lastTenMin
        {
            get { return cpu_usage_lastTenMin; }
            set { cpu_usage_lastTenMin = value; }
        }

        private string disk_space_gb = "";
        public string Disk_space_gb
        {
            get { return disk_space_gb; }
            set { disk_space_gb = value; }
        }

        private string disk_space_free_gb = "";
        public string Disk_space_usage_gb
        {
            get { return disk_space_free_gb; }
            set { disk_space_free_gb = value; }
        }

        private string memory_gb = "";
        public string Memory_gb
        {
            get { return memory_gb; }
            set { memory_gb = value; }
        }

        private string memory_usage_gb = "";
        public string Memory_usage_gb
        {
            get { return memory_usage_gb; }
            set{ memory_usage_gb = value; }
        }

        private string memory_swap_gb = "";
        public string Memory_swap_gb
        {
            get { return memory_swap_gb; }
            set { memory_swap_gb = value; }
        }

        private string memory_swap_usage_gb = "";
        public string Memory_swap_usage_gb
        {
            get { return memory_swap_usage_gb; }
            set { memory_swap_usage_gb = value; }
        }

        private string sysInfo_uptime = "";
        public string SysInfo_uptime
        {
            get { return sysInfo_uptime; }
            set { sysInfo_uptime = value; }
        }

        private string update_info = "";
        public string Update_info
        {
            get { return update_info; }
            set { update_info = value; }
        }

        /// <summary>
        /// Starts at zero and is set on its own; it is not derived from ServiceInfoLists.
        /// </summary>
        private int cntIgnored_Services = 0;
        public int CntIgnored_Services
        {
            get { return cntIgnored_Services; }
            set { cntIgnored_Services = value; }
        }

        /// <summary>
        /// The getter hands out the same List instance, so callers add entries in place; the setter
        /// replaces it, and assigning null leaves later readers with null.
        /// </summary>
        private List<ServiceInfo> serviceInfoLists = new List<ServiceInfo>();
        public List<ServiceInfo> ServiceInfoLists
        {
            get { return serviceInfoLists; }
            set { serviceInfoLists = value; }
        }
    }
}
