/*
 * Holds a job's evaluation outcome: an error flag, an ignore reason and the ErrorReason values
 * that apply. These start as false, an empty string and an empty list.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.SymantecBackupExecAgent
{
	public class JobResultInfo
    {
		#region Properties

		private bool inError = false;
		public bool InError
		{
			get { return inError; }
			set { inError = value; }
		}

		private string ignoreReason = string.Empty;
		public string IgnoreReason
		{
			get { return ignoreReason; }
			set { ignoreReason = value; }
		}

		/// <summary>
		/// The list is created up front, so callers can Add to it at once. The setter can still
		/// replace it, even with null.
		/// </summary>
		private List<ErrorReason> errReasons = new List<ErrorReason>();
		public List<ErrorReason> ErrReasons
		{
			get { return errReasons; }
			set { errReasons = value; }
		}

		#endregion
	}
}
