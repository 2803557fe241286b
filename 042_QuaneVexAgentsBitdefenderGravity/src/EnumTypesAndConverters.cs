/*
 * Enums for API areas, licence type and state, engine type and scan task state, with explicit
 * numbers so integer casts line up.
 */
using System;

namespace QuaneVex.Agents.BitdefenderGravityZoneAgent
{
	public enum APITypes
	{
		Accounts,
		Network,
		Packages,
		Policies,
		Reports,
		licensing
	}

	public enum LicenseType
	{
		Trial = 1,
		Licensed,
		Monthly,
		Unknown=999
	}
	public enum LicenceState
	{
		Pending =0,
		Active,
		Expired,
		/// <summary>
		/// Values 3 to 5 are skipped, so casting 4 gives an unnamed value.
		/// </summary>
		NoLicence=6,
		Unknown=999
	}

	public enum EngineType { Unknown = 0, CentralScanning, HybridScanning, LocalScanning }

	public enum ScantaskState
	{
		Pending=1,
		Progress,
		Finished,
		Unknown=999
	}
}
