/*
 * Holds one service's name and status; a new instance has an empty name and NoIssues status until
 * set.
 */
namespace QuaneVex.Agents.Office365HealthAgent
{
	public class Office365Service
	{
		private string name = string.Empty;
		private Office365ServiceStatus status = Office365ServiceStatus.NoIssues;

		public string Name
		{
			get => name;
			set => name = value;
		}

		public Office365ServiceStatus Status
		{
			get => status;
			set => status = value;
		}

		public Office365Service() {}
	}
}
