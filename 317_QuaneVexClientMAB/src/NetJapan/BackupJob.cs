/*
 * Holds the state of one backup schedule as plain data: its name, its enabled flag, and the time,
 * result and message of its last run. ManagedNetJapan.getBackupJobs fills it from the CLI's JSON.
 */
using System;

namespace QuaneVex.Client.MAB.NetJapan
{
	public class BackupJob
	{
		private string name = string.Empty;
		/// <summary>
		/// Stays at DateTime.MinValue when the CLI reports a last run of "0".
		/// </summary>
		private DateTime lastRunTime = DateTime.MinValue;
		private BackupState lastResult;
		private string lastStatusMessage = string.Empty;
		private bool isEnabled = false;


		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public DateTime LastRunTime
		{
			get { return lastRunTime; }
			set { lastRunTime = value; }
		}

		public BackupState LastResult
		{
			get { return lastResult; }
			set { lastResult = value; }
		}

		public string LastStatusMessage
		{
			get { return lastStatusMessage; }
			set { lastStatusMessage = value; }
		}

		public bool IsEnabled
		{
			get { return isEnabled; }
			set { isEnabled = value; }
		}
	}
}
