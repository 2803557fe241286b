/*
 * Categories stored in JobResultInfo.ErrReasons, naming which job aspect caused an error.
 */
namespace QuaneVex.Agents.SymantecBackupExecAgent
{
	public enum ErrorReason
    {
		LatestResult,
		JobState,
		SkippedFiles
    }
}
