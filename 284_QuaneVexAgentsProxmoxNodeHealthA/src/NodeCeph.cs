/*
 * Holds a Ceph health string that reads HEALTH_UNKNOWN until assigned.
 */
namespace QuaneVex.Agents.ProxmoxNodeHealthAgent
{
    public class NodeCeph
    {
        public string Health { get; set; } = "HEALTH_UNKNOWN";
    }
}
