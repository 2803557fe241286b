/*
 * Holds one snapshot of connection, DSL and WAN status values as get/set properties over private
 * fields, with no logic of its own.
 */
namespace QuaneVex.Agents.FritzBoxHealthAgent
{
	class FritzStatus
	{
		public uint Uptime { get => uptime; set => uptime = value; }
		public uint BytesReceived { get => bytesReceived; set => bytesReceived = value; }
		public uint BytesSent { get => bytesSent; set => bytesSent = value; }
		public string ConnectionStatus { get => connectionStatus; set => connectionStatus = value; }
		public string LastError { get => lastError; set => lastError = value; }
		public string ExternalIP { get => externalIP; set => externalIP = value; }
		public string DslLinkInfo { get => dslLinkInfo; set => dslLinkInfo = value; }
		public string DslLinkType { get => dslLinkType; set => dslLinkType = value; }
		public string WanAccessType { get => wanAccessType; set => wanAccessType = value; }
		public string WanPhysicalLink { get => wanPhysicalLink; set => wanPhysicalLink = value; }

		/// <summary>
		/// These counters are uint, so each holds only 0 to 4,294,967,295 and no negative value.
		/// </summary>
		uint uptime;
		uint bytesReceived;
		uint bytesSent;

		/// <summary>
		/// Strings start empty rather than null, so any value never set reads as "", though the
		/// setters do not reject null.
		/// </summary>
		string connectionStatus = string.Empty;
		string lastError = string.Empty;
		string externalIP = string.Empty;

		string dslLinkInfo = string.Empty;
		string dslLinkType = string.Empty;

		string wanAccessType = string.Empty;
		string wanPhysicalLink = string.Empty;

	}
}
