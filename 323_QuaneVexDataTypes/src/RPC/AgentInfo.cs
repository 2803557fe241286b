namespace QuaneVex.DataTypes.RPC
{
    /// <summary>
    /// The state of one agent run as a client container reports it to its master or the OCC.
    /// </summary>
    public class AgentInfo
    {
        public string guid;
        public string containerId;
        public int customer;
        public string message;
        public bool error;
        public bool forceError;
        public string measurementValue;
        public string rsmData;
        public string stateHash;

        public AgentInfo() { }

        public AgentInfo(string guid, string containerId, int customer, string message, bool error, bool forceError,
            string measurementValue, string rsmData, string stateHash)
        {
            this.guid = guid;
            this.containerId = containerId;
            this.customer = customer;
            this.message = message;
            this.error = error;
            this.forceError = forceError;
            this.measurementValue = measurementValue;
            this.rsmData = rsmData;
            this.stateHash = stateHash;
        }
    }
}
