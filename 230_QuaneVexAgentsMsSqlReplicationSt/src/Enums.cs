using System.Linq;
using System.Security.Policy;

namespace QuaneVex.Agents.MsSqlReplicationStateAgent
{
public enum Warning
	{
        /// <summary>A subscription to a transactional publication has exceeded the retention period by more than the allowable threshold, as a percentage of the retention period.</summary>
        Expiration = 1,
        /// <summary>The time taken to replicate data from a transactional Publisher to the Subscriber exceeds the threshold, in seconds. </summary>
        Latency = 2,
        /// <summary>A subscription to a merge publication has exceeded the retention period by more than the allowable threshold, as a percentage of the retention period.</summary>
        Mergeexpiration = 4,
        /// <summary>The time taken to complete synchronization of a merge subscription exceeds the threshold over a fast network connection, in seconds. </summary>
        Mergefastrunduration = 8, 
        /// <summary>The time taken to complete synchronization of a merge subscription exceeds the threshold over a slow or dial-up network connection, in seconds.</summary>
        Mergeslowrunduration = 16,
        /// <summary>The delivery rate for rows during synchronization of a merge subscription has failed to maintain the threshold rate over a fast network connection, in rows per second.</summary>
        Mergefastrunspeed = 32,
        /// <summary>The delivery rate for rows during synchronization of a merge subscription has failed to maintain the threshold rate over a slow or dial-up network connection, in rows per second.</summary>
        Mergeslowrunspeed = 64, 

	}
public enum Status
	{
        Started = 1,
        Success = 2,
        InProgress = 3,
        Idle = 4,
        Retrying = 5,
        Failed = 6,
	}

    /// <summary>
    /// Ranking values for transactional subscriptions; a higher number means a worse state.
    /// </summary>
    public enum TransactSubcriptionState
	{
        Error = 60,
        Warning_performance_critical = 56,
        Warning_expiring_soon_or_expired = 52,
        Warning_subscription_uninitialized = 50,
        Retrying_failed_command = 40,
        Not_running_success = 30,
        Running_starting_or_idle = 20
	}
/// <summary>
/// For merge subscriptions, 30 is the running ranking and 20 is not-running success, which is the
/// reverse of the transactional enum, so the two enums cannot be interchanged.
/// </summary>
public enum MergedSubcriptionState
	{
		    Error = 60,
	        Warning_performance_critical = 56,
	        Warning_long_running_merge = 54,
            Warning_expiring_soon_or_expired = 52,
            Warning_subscription_uninitialized = 50,
            Retrying_failed_command = 40,
            Not_running_success = 20,
            Running_starting_or_idle = 30
	}
}
