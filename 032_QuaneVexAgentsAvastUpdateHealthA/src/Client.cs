/*
 * Plain data for one client: name, node identifier, program and VPS versions, and last VPS update
 * time.
 */
using System;

namespace QuaneVex.Agents.AvastUpdateHealthAgent
{
    class Client
    {
        public String name { get; set; }
        public DateTime vpsLastUpdate { get; set; }
        public String vpsVersion { get; set; }
        public String programVersion { get; set; }
        public Guid nodeID { get; set; }
    }
}
