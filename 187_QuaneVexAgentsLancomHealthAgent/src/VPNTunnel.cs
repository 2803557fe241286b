/*
 * Holds data for one VPN tunnel: its mode, peer, physical connection, state and last error. Each
 * value is exposed through a get/set property with no validation.
 */
namespace QuaneVex.Agents.LancomHealthAgent
{
	public class VPNTunnel
	{
		/// <summary>
		/// The mode is -1 until a caller sets one. Peer and physCon start as empty strings, not
		/// null.
		/// </summary>
		private int vpnMode = -1;

		private string peer = string.Empty;

		private string physCon = string.Empty;

		private VPNState state;

		private VPNLastError lastError;

		public int VpnMode
		{
			get
			{
				return vpnMode;
			}
			set
			{
				vpnMode = value;
			}
		}

		public string Peer
		{
			get
			{
				return peer;
			}
			set
			{
				peer = value;
			}
		}

		public string PhysCon
		{
			get
			{
				return physCon;
			}
			set
			{
				physCon = value;
			}
		}

		public VPNState State
		{
			get
			{
				return state;
			}
			set
			{
				state = value;
			}
		}

		public VPNLastError LastError
		{
			get
			{
				return lastError;
			}
			set
			{
				lastError = value;
			}
		}
	}
}
