namespace QuaneVex.Agents.SNMPInterfaceOverviewAgent
{
    /// <summary>
    /// represents the ifXTable of an snmp enabled device
    /// </summary>
    public class IFXInterface
    {
        /// <summary>
        /// usually a user defined name for the interface
        /// </summary>
        public string Alias { get; set; } = string.Empty;
        /// <summary>
        /// the total number of Octects that left the interface
        /// </summary>
        public long OctectsOUT { get; set; } = -1;
        /// <summary>
        /// the total number of Octects that entered the interface
        /// </summary>
        public long OctectsIN { get; set; } = -1;
        /// <summary>
        /// the interface's speed
        /// </summary>
        public int Speed { get; set; } = -1;
    }
}
