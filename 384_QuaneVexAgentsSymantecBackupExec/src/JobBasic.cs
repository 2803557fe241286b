using System;

namespace QuaneVex.Agents.SymantecBackupExecAgent
{
	/// <summary>
	/// Identity of a job. Both fields start unset: Name is null and Id is Guid.Empty until
	/// assigned.
	/// </summary>
	public class JobBasic
    {
		#region Variables

		private string name;

		private Guid id;

		#endregion


		#region Properties

		/// <summary>
		///     Name of the job
		/// </summary>
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>
		///     Id of the job
		///     e.g.:ff09c3e5-f19f-4f31-937a-d18f88428800
		/// </summary>
		public Guid Id
		{
			get { return id; }
			set { id = value; }
		}

		#endregion
	}
}
