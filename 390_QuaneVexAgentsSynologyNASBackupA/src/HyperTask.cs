/*
 * Plain data holder for one task, keeping its result, state and last error as free-form strings
 * rather than enums, plus a name, an id and the last backup end time.
 */
using System;

namespace QuaneVex.Agents.SynologyNASBackupAgent
{
    public class HyperTask
    {
        private string name = string.Empty;
        private string id = string.Empty;
        private string lastResult = string.Empty;
        private string state = string.Empty;
        /// <summary>
        /// The strings start empty and the time starts at DateTime.MinValue, so no property returns
        /// null until a caller sets one to null.
        /// </summary>
        private DateTime lastBackupEndTime = DateTime.MinValue;
        private string lastKnownError = string.Empty;

        public string Name { get => name; set => name = value; }
        public string Id { get => id; set => id = value; }
        public string LastResult { get => lastResult; set => lastResult = value; }
        public string State { get => state; set => state = value; }
        public DateTime LastBackupEndTime { get => lastBackupEndTime; set => lastBackupEndTime = value; }
        public string LastKnownError { get => lastKnownError; set => lastKnownError = value; }
    }
}
