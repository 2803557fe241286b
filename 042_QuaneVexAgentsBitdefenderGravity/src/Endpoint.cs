/*
 * Holds one endpoint's identity fields, set by the constructor, plus extended engine, licence and
 * update fields that are assigned separately after construction. ToString prints only the identity
 * fields, while ToStringDetailled appends two more lines with the extended fields.
 */
using System;

namespace QuaneVex.Agents.BitdefenderGravityZoneAgent
{
	public class Endpoint {
		/// <summary>
		/// More info: https://www.bitdefender.com/business/support/en/77209-126379-getendpointslist.html#getEndpointsList
		/// </summary>
		public string id;
		public string name;
		public string label;
		public bool isManaged;
		public string ip;
		public string operatingSystem;
		/// <summary>
		/// Holds the raw integer passed as the constructor's type argument; no enum maps it.
		/// </summary>
		public int machineType;

		public bool extendedInfo;

		public string engineVers;
		public DateTime lastUpdate;

		public EngineType primaryEngine;
		public EngineType fallbackEngine;
		
		public LicenceState licenceState;

		public bool isOutdated;
		public bool isUpdateDisabled;
		public bool isSignatureOutdated;
		public bool detection;
		public bool infected;
		public bool hasBadState;

		public Endpoint( string id, string name, string label, bool isManaged, string ip, string operatingSystem, int type) {
			this.id = id;
			this.name = name;
			this.label = label;
			this.isManaged = isManaged;
			this.ip = ip;
			this.operatingSystem = operatingSystem;
			this.machineType = type;
			// The extended fields keep their defaults until assigned: null, false,
			// DateTime.MinValue, EngineType.Unknown and LicenceState.Pending (both 0).
			this.extendedInfo = false;
		}

		public override string ToString() {
			return "ID: " + id + ", Name: " + name + " (" + label + "), IP: " + ip + ", Operating System: " + operatingSystem + ", IsManaged: " + isManaged + ", Type: " + machineType;
		}

		public string ToStringDetailled() {
			// Enums print as member names, and lastUpdate prints in the current culture's date
			// format.
			return "ID: " + id + ", Name: " + name + " (" + label + "), IP: " + ip + ", Operating System: " + operatingSystem + ", IsManaged: " + isManaged + ", Type: " + machineType
			+ Environment.NewLine + "EngineVersion: " + engineVers + ", last Update: " + lastUpdate + ", Primary Engine: " + primaryEngine + ", Fallback Engine: " + fallbackEngine + ", Licence state: " + licenceState
			+ Environment.NewLine + "IsOutdated? " + isOutdated + ", Is Update Disabled? " + isUpdateDisabled + ", Is Signature Outdated? " + isSignatureOutdated;
		}
	}
}
