/*
 * Named numeric codes from the storage API: HealthStatus for volumes, DiskHealth and
 * DiskOperationalState for disks. getDiskHealthResult casts WMI numbers to them and uses their
 * names as result text.
 */
namespace QuaneVex.Agents.VdsDiskHealthAgent
{
    public enum HealthStatus : int
    {
        Healthy = 0,
        ScanNeeded = 1,
        SpotFixNeeded = 2,
        FullRepairNeeded = 3
    }

    public enum DiskHealth : int
    {
        Healthy = 0,
        Warning = 1,
        Unhealthy = 2,
    }

    public enum DiskOperationalState : int
    {
        Unknown = 0,
        Other = 1,
        OK = 2,
        Degraded = 3,
        Stressed = 4,
        PredictiveFailure = 5,
        Error = 6,
        NonRecoverableError = 7,
        Starting = 8,
        Stopping = 9,
        Stopped = 10,
        InService = 11,
        NoContact = 12,
        LostCommunication = 13,
        Aborted = 14,
        Dormant = 15,
        SupportingEntityInError = 16,
        Completed = 17,
        /// <summary>
        /// Codes from 0xD010 upward follow the standard 0 to 17 range; Online and Offline are the
        /// states the disk check treats specially.
        /// </summary>
        Online = 0xD010,
        NotReady = 0xD011,
        NoMedia = 0xD012,
        Offline = 0xD013,
        Failed = 0xD014
    }
}
