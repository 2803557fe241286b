/*
 * Plain data holder for a shared volume's name, owner node and state; all three start as empty
 * strings rather than null, and the setters store any value unchanged.
 */
namespace QuaneVex.Agents.HyperVClusterResourceStatusAgent
{
    public class ClusterSharedVolume
    {
		#region Constructors & fields
		public ClusterSharedVolume() { }
		
		private string name = string.Empty;
		private string ownerNode = string.Empty;
		private string state = string.Empty;

		#endregion
		
		#region Properties
		
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		public string OwnerNode
		{
			get { return ownerNode; }
			set { ownerNode = value; }
		}
		public string State
		{
			get { return state; }
			set { state = value; }
		}
		
		#endregion
    }
}
