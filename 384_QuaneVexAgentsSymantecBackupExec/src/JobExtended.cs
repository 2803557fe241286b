/*
 * Adds a job's current state, last result, run times, skipped-file count, messages, log location,
 * elapsed-time figures and an active flag to JobBasic's name and id. Every member is a plain
 * settable property with no checks or logic. JobStatus and LastResult both use JobStatusCodes.
 * Until assigned they hold 0, which is NotYetRun, not SE_UNKNOWN.
 */
using System;

namespace QuaneVex.Agents.SymantecBackupExecAgent
{
	public class JobExtended : JobBasic
    {
		#region Properties

		private JobStatusCodes jobStatus;
		public JobStatusCodes JobStatus
		{
			get { return jobStatus; }
			set { jobStatus = value; }
		}

		private JobStatusCodes lastResult;
		public JobStatusCodes LastResult
		{
			get { return lastResult; }
			set { lastResult = value; }
		}

		/// <summary>
		/// Both date fields start at DateTime.MinValue rather than the current time.
		/// </summary>
		private DateTime lastRunTime = DateTime.MinValue;

		public DateTime LastRunTime
		{
			get { return lastRunTime; }
			set { lastRunTime = value; }
		}

		private DateTime lastNextDueDate = DateTime.MinValue;

		public DateTime LastNextDueDate
		{
			get { return lastNextDueDate; }
			set { lastNextDueDate = value; }
		}

		private int skippedFiles;
		public int SkippedFiles
		{
			get { return skippedFiles; }
			set { skippedFiles = value; }
		}

		/// <summary>
		/// Messages and the log path start as empty strings, not null, so reading them before
		/// assignment gives "".
		/// </summary>
		private string shortMsg = string.Empty;

		public string ShortMsg
		{
			get { return shortMsg; }
			set { shortMsg = value; }
		}

		private string fullMsg = string.Empty;

		public string FullMsg
		{
			get { return fullMsg; }
			set { fullMsg = value; }
		}

		private string logPath = string.Empty;


		/// <summary>
		///     where does the vendor persists the logs
		/// </summary>
		public string LogPath
		{
			get { return logPath; }
			set { logPath = value; }
		}

		/// <summary>
		/// The elapsed and average figures are plain ints that default to 0 and can take any value.
		/// </summary>
		private int elapsedSeconds;
		public int ElapsedSeconds
		{
			get { return elapsedSeconds; }
			set { elapsedSeconds = value; }
		}

		private int averageElapsedSeconds;
		public int AverageElapsedSeconds
		{
			get { return averageElapsedSeconds; }
			set { averageElapsedSeconds = value; }
		}

		private int averageElapsedWithDiff;
		public int AverageElapsedWithDiff
		{
			get { return averageElapsedWithDiff; }
			set { averageElapsedWithDiff = value; }
		}

		private int averageElapsedWithDiffDown;
		public int AverageElapsedWithDiffDown
		{
			get { return averageElapsedWithDiffDown; }
			set { averageElapsedWithDiffDown = value; }
		}

		/// <summary>
		/// Defaults to false, so a job counts as inactive until the flag is set.
		/// </summary>
		private bool isActive;

		public bool IsActive
		{
			get { return isActive; }
			set { isActive = value; }
		}
		#endregion
	}
}
