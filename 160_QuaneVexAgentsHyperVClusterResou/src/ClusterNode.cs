/*
 * Plain data holder that pairs a node name with a status string; both start as empty strings
 * rather than null.
 */
namespace QuaneVex.Agents.HyperVClusterResourceStatusAgent
{
    public class ClusterNode
    {
		#region Constructors & fields
		public ClusterNode() { }
		
		private string name = string.Empty;
		private string status = string.Empty;

		#endregion
		
		#region Properties
		
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		public string Status
		{
			get { return status; }
			set { status = value; }
		}
		#endregion
    }
}
