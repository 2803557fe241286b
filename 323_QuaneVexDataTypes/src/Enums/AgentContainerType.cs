namespace QuaneVex.DataTypes.Enums {
    /// <summary>
    /// PrimaryMaster is zero, so an uninitialized value reads as PrimaryMaster.
    /// </summary>
    public enum AgentContainerType {
        PrimaryMaster = 0,
        SecondaryMaster = 1,
        Slave = 2
    }
}
