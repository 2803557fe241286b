// https://www.bitdefender.com/business/support/en/77209-132253-getresultsforscantask-getended.html#r198268
// https://www.bitdefender.com/business/support/en/77209-299294-getextendedendpointda.html
namespace QuaneVex.Agents.BitdefenderGravityZoneAgent
{
	/// <summary>
	/// Holds a scan task's id, name, status and start date, all set once by the constructor.
	/// </summary>
	public class ScanTask
	{
		public string id;
		public string name;
		/// <summary>
		/// Numbering starts at 1, so a default status of 0 matches no named member.
		/// </summary>
		public ScantaskState status; //1 - Pending, 2 - In progress, 3 - Finished
		public System.DateTime startDate;

		public ScanTask( string id, string name, ScantaskState status, System.DateTime startDate ) {
			this.id = id;
			this.name = name;
			this.status = status;
			this.startDate = startDate;
		}

		public override string ToString() {
			// status prints as its member name, such as Progress, not its number.
			return "ID: " + id + ", Name: " + name + " ( Status: " + status + " ), StartDate: " + startDate;
		}
	}
}
