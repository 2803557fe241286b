/*
 * Holds the types used to read Hyper-V state: enums for health, enabled, operational and
 * replication codes, uint constants for return codes, a VM name/state pair, and a pair of
 * power-on/power-off times. Every enum member has an explicit number, so each name stays tied to
 * its code. VM_Element_EX is the type that getVirtualMachines hands to the agent's listing
 * methods.
 */
using System;
using System.Management;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using log4net;
using System.ServiceProcess;

namespace QuaneVex.Agents.HyperVStatusAgent
{
    public enum HealthState
    {
        OK = 5,
        MAJOR_FAILURE = 20,
        CRITICAL_FAILURE = 25
    }

    /// <summary>
    /// Both times start at DateTime.MinValue until set. The setters store any value without checks,
    /// so the two times are not kept in any order.
    /// </summary>
    internal class VMOnlineData
    {
        private DateTime lastPoweredOff = DateTime.MinValue, lastPoweredOn = DateTime.MinValue;

        public DateTime LastPoweredOff
        {
            get { return lastPoweredOff; }
            set
            {
                lastPoweredOff = value;
            }
        }

        public DateTime LastPoweredOn
        {
            get { return lastPoweredOn; }
            set
            {
                lastPoweredOn = value;
            }
        }
    }

    /// <summary>
    /// A VM that is never assigned a state reads as UNKNOWN, because that member is the enum's zero
    /// default.
    /// </summary>
    public class VM_Element_EX
    {
        private EnabledState enabledState;
        private string name;

        public EnabledState EnabledState
        {
            get { return enabledState; }
            set { enabledState = value; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

    }

    /// <summary>
    /// The agent reports these through ToString, so 2 prints as "ENABLED" and a code with no
    /// member, such as 4, prints as "4". Renaming a member changes the text that getList and
    /// getRemoteData return.
    /// </summary>
    public enum EnabledState
    {
        UNKNOWN = 0,
        ENABLED = 2,
        DISABLED = 3,
        ENABLED_BUT_OFFLINE = 6,
        PAUSED = 32768,
        SUSPENDED = 32769,
        STARTING = 32770,
        SNAPSHOTTING = 32771,
        SAVING = 32773,
        STOPPING = 32774,
        PAUSING = 32776,
        RESUMING = 32777,
    }

    /// <summary>
    /// Codes from 32768 upward sit in a separate range above the small codes 2 to 15.
    /// </summary>
    public enum OperationalState
    {
        OK = 2,
        DEGRADED = 3,
        PREDICTED_FAILURE = 5,
        STOPPED = 10,
        IN_SERVICE = 11,
        DORMANT = 15,
        CREATING_SNAPSHOT = 32768,
        APPLYING_SNAPSHOT = 32769,
        DELETING_SNAPSHOT = 32770,
        WAITING_TO_START = 32771,
        MERGING_DISKS = 32772,
        EXPORTING_VM = 32773,
        MIGRATING_VM = 32774,
        CIRTICAL_STATE = 32782
    }

    public static class OtherResourceType
    {
        public const string DisketteController = "Microsoft Virtual Diskette Controller";
    }

    /// <summary>
    /// These are uint constants rather than an enum, so they compare with uint values without a
    /// cast. Started is 4096, and every failure code is 32768 or higher.
    /// </summary>
    public static class ReturnCode
    {
        public const uint Completed = 0;
        public const uint Started = 4096;
        public const uint Failed = 32768;
        public const uint AccessDenied = 32769;
        public const uint NotSupported = 32770;
        public const uint Unknown = 32771;
        public const uint Timeout = 32772;
        public const uint InvalidParameter = 32773;
        public const uint SystemInUse = 32774;
        public const uint InvalidState = 32775;
        public const uint IncorrectDataType = 32776;
        public const uint SystemNotAvailable = 32777;
        public const uint OutofMemory = 32778;

    }

    /// <summary>
    /// The members run in order from 0 to 14 with no gaps.
    /// </summary>
    public enum ReplicationState
    {
        Disabled = 0,
        ReadyForReplication = 1,
        WaitingToCompleteInitialReplication = 2,
        Replicating = 3,
        SyncReplicationComplete = 4,
        Recovered = 5,
        Committed = 6,
        Suspended = 7,
        Critical = 8,
        WaitingToStartResynchronization = 9,
        Resynchronization = 10,
        ResynchronizationSuspened = 11,
        FailoverInProgress = 12,
        FailbackInProgress = 13,
        FailbackComplete = 14
    }


    public enum ReplicationMode
    {
        None = 0,
        Primary = 1,
        Recovery = 2,
        Replica = 3,
        ExtendedReplica = 4
    }
}
