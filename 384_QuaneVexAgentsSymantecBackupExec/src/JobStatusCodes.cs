/*
 * Job status codes shared by JobExtended.JobStatus and LastResult. SE_UNKNOWN sits at -99, apart
 * from the run that starts at 0.
 */
namespace QuaneVex.Agents.SymantecBackupExecAgent
{
	public enum JobStatusCodes
	{
		SE_UNKNOWN = -99,
		NotYetRun = 0,
		Cancelled = 1,
		Completed = 2,
		Success_with_Exception = 3,
		Dispatched = 4,
		OnHold = 5,
		Error = 6,
		InvalidSchedule = 7,
		InvalidTimeWindow = 8,
		Schedule_not_kept = 9,
		Missed = 10,
		Paused = 11,
		Pending = 12,
		Recovered = 13,
		ResourceDisabled = 14,
		Resumed = 15,
		Running = 16,
		Ready = 17,
		Scheduled = 18,
		Success = 19,
		Superceded = 20,
		AbortTime = 21,
		ToBeScheduled = 22,
		LinkedToAnotherJob = 23,
		Failed = 24,
		BlockedByTemplateRule = 25,
		/// <summary>
		/// No member has the value 26, so casting 26 gives an unnamed value.
		/// </summary>
		Hold = 27
	}
}
