using System;

namespace QuaneVex.Agents.ActiveDirectoryCheckAgent
{
    /// <summary>
    /// Numeric values match the replication event codes, so they must not be renumbered; NoError
    /// must stay 0 because it is the default of an unset field.
    /// </summary>
    public enum ErrorID
    {
        NoError = 0,
        //Connection with partner rejected by partner due to protocol version mismatch.
        IncompatibleProtocolVersion = 5102,
        //Connection to partner is deleted because the member moved or the partner's topography change is still replicating.
        CommErrWithPartner = 5002,
        //The partner is unreachable. Verify that both File Replication Service (DFSR) and Remote Procedure Call (RPC) services are running on the partner.
        HostUnreachableOrServiceNotRunning = 5008,
        //Connection not recognized in DFSR topology. No action needed. DFSR service will purge this connection.
        UnrecognizedConnection = 5012,
    }

    /// <summary>
    /// Representation of a single ad -> ad connection.
    /// Nessessary for DFSR-Replication monitoring.
    /// </summary>
    class DFSRConnection
    {

        private string member = String.Empty;

        public string Member
        {
            get { return member; }
            set { member = value; }
        }
        private string partner = String.Empty;

        public string Partner
        {
            get { return partner; }
            set { partner = value; }
        }
        /// <summary>
        /// MinValue means no successful sync has been recorded yet.
        /// </summary>
        private DateTime lastSuccessfullSync = DateTime.MinValue;

        public DateTime LastSuccessfullSync
        {
            get { return lastSuccessfullSync; }
            set { lastSuccessfullSync = value; }
        }
        /// <summary>
        /// Defaults to NoError (0) until a sync error is recorded.
        /// </summary>
        private ErrorID lastErrorMessageID;

        public ErrorID LastErrorMessageID
        {
            get { return lastErrorMessageID; }
            set { lastErrorMessageID = value; }
        }



    }
}
