/*
 * Describes one device as mutable data and holds one alert and one backup record. Each instance
 * creates its own AcronisAlert and AcronisBackupData when it is built, so LatestStatus and
 * BackupData are non-null unless a setter replaces them.
 */
using System;

namespace QuaneVex.Agents.AcronisCyberProtectAgent
{
    public class AcronisDevice
    {
        private string id = string.Empty;
        private string resourceID = string.Empty;
        private string name = string.Empty;
        private string type = string.Empty;
        /// <summary>
        /// Starts at -1 until a score is assigned. The setter stores any value unchecked.
        /// </summary>
        private int cyberFitScore = -1;
		/// <summary>
		/// Both flags default to false, so a device that has not been filled in reads as disabled
		/// and offline.
		/// </summary>
		private bool isEnabled = false;
		private bool isOnline = false;
		private string aggregateStatus = string.Empty;
		/// <summary>
		/// The getter returns this object itself, so changes a caller makes to it change the
		/// device's state.
		/// </summary>
		private AcronisAlert latestStatus = new AcronisAlert();
		private AcronisBackupData backupData = new AcronisBackupData();

		public AcronisDevice()
		{

		}

        public string Name { get => name; set => name = value; }
        public int CyberFitScore { get => cyberFitScore; set => cyberFitScore = value; }
        public bool IsEnabled { get => isEnabled; set => isEnabled = value; }
        public bool IsOnline { get => isOnline; set => isOnline = value; }
        public string Id { get => id; set => id = value; }
        public AcronisBackupData BackupData { get => backupData; set => backupData = value; }
        public string AggregateStatus { get => aggregateStatus; set => aggregateStatus = value; }
        public AcronisAlert LatestStatus { get => latestStatus; set => latestStatus = value; }
        public string ResourceID { get => resourceID; set => resourceID = value; }
        public string Type { get => type; set => type = value; }
    }
}
