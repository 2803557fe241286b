/*
 * Plain data holder for a VM name, its cluster node and a state; all three start as empty strings
 * rather than null, and the setters store any value unchanged.
 */
namespace QuaneVex.Agents.HyperVClusterResourceStatusAgent
{
    public class ClusterGroup
    {
		#region Constructors & fields
		public ClusterGroup() { }
		
		private string vmName = string.Empty;
		private string clusterNode = string.Empty;
		private string state = string.Empty;
		
		#endregion
		
		#region Properties
		
		public string VmName
		{
			get { return vmName; }
			set { vmName = value; }
		}
		public string ClusterNode
		{
			get { return clusterNode; }
			set { clusterNode = value; }
		}
		
		public string State
		{
			get { return state; }
			set { state = value; }
		}
		#endregion
    }
}
