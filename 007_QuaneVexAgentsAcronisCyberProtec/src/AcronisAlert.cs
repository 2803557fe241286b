/*
 * Holds one alert as plain mutable data. Every property reads and writes its own backing field
 * with no checks. A new instance starts with empty strings, UpdatedAt at DateTime.MinValue and
 * alertSeverity at its type's default.
 */
using System;
using Newtonsoft.Json;

namespace QuaneVex.Agents.AcronisCyberProtectAgent
{
    public class AcronisAlert
    {
        private string sourceID = string.Empty;
        /// <summary>
        /// DateTime cannot be null, so DateTime.MinValue is the value to test for when no update
        /// time has been assigned.
        /// </summary>
        private DateTime updatedAt = DateTime.MinValue;
		private Severity alertSeverity;
        private string alertType = string.Empty;
        private string resource = string.Empty;
        private string message = string.Empty;
        private string plan = string.Empty;
        private string kbLink = string.Empty;

		public AcronisAlert()
		{

		}

        /// <summary>
        /// Setters store whatever they are given, including null, so the empty-string defaults hold
        /// only until a caller assigns something else.
        /// </summary>
        public string SourceID { get => sourceID; set => sourceID = value; }
        public DateTime UpdatedAt { get => updatedAt; set => updatedAt = value; }
        public Severity AlertSeverity { get => alertSeverity; set => alertSeverity = value; }
        public string AlertType { get => alertType; set => alertType = value; }
        public string Resource { get => resource; set => resource = value; }
        public string Message { get => message; set => message = value; }
        public string Plan { get => plan; set => plan = value; }
        public string KbLink { get => kbLink; set => kbLink = value; }
    }
}
