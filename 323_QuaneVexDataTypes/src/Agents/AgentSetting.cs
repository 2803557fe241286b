namespace QuaneVex.DataTypes.Agents {
    /// <summary>
    /// One key/value setting of an agent as the server sends it.
    /// </summary>
    public class AgentSetting {
        public string key;
        public string value;

        public AgentSetting(string key, string value) {
            this.key = key;
            this.value = value;
        }
    }
}
