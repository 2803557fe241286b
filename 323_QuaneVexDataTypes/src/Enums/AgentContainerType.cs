namespace QuaneVex.DataTypes.Enums {
    /// <summary>
    /// PrimaryMaster is zero, so an uninitialized value reads as PrimaryMaster.
    /// </summary>
    public enum AgentContainerType {
        PrimaryMaster = 0,
        SecondaryMaster = 1,
        Slave = 2,
        // Sent by name when a container registers, so each keeps its own value.
        Master = 3,
        Client = 4,
        SensorHub = 5
    }
}
