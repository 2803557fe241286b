/*
 * Pairs the time of the last successful backup with an assigned plan name. They start as
 * DateTime.MinValue and an empty string.
 */
using System;
using Newtonsoft.Json;

namespace QuaneVex.Agents.AcronisCyberProtectAgent
{
    public class AcronisBackupData
    {
		private DateTime lastSuccessfullBackup = DateTime.MinValue;
		private string assignedPlan = string.Empty;

		public AcronisBackupData()
		{

		}

        public DateTime LastSuccessfullBackup { get => lastSuccessfullBackup; set => lastSuccessfullBackup = value; }
        public string AssignedPlan { get => assignedPlan; set => assignedPlan = value; }
    }
}
