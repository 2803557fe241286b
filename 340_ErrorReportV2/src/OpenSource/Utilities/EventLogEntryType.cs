using System.Diagnostics;
using System.Security;
using System.Security.Permissions;

namespace OpenSource.Utilities
{
	/// <summary>
	/// Event log entry type.
	/// </summary>
	public enum EventLogEntryType
	{
		/// <summary>
		/// Error event. This indicates a significant problem that the user should know about; usually a loss of functionality or data. 
		/// </summary>
		Error = 0,
		/// <summary>
		/// Failure audit event. This indicates a security event that occurs when an audited access attempt fails;-for example, a failed attempt to open a file.
		/// </summary>
		FailureAudit = 1,
		/// <summary>
		/// Information event. This indicates a significant, successful operation.
		/// </summary>
		Information = 2,
		/// <summary>
		/// Success audit event. This indicates a security event that occurs when an audited access attempt succeeds; for example, a successful logon attempt.
		/// </summary>
		SuccessAudit = 3
	}
}
