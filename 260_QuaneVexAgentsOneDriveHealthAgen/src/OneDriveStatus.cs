/*
 * Defines sync states and a record pairing one state with its raw code and an optional time.
 */
using System;

namespace QuaneVex.Agents.OneDriveHealthAgent
{
    public enum SyncState
    {
        Unknown,
        UpToDate,
        Paused,
        NotSyncing,
        Problems
    }

    public class OneDriveStatus
    {
        public SyncState State { get; set; }
        public string RawCode { get; set; }
        /// <summary>
        /// Stays null unless a time is set.
        /// </summary>
        public DateTime? LastLogUtc { get; set; }
    }
}
