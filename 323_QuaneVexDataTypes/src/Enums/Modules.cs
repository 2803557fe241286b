namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// PATCHMANAGEMENT is zero, so it is also the default value.
    /// </summary>
    public enum Modules{
        PATCHMANAGEMENT = 0,
        SMART_UPDATES = PATCHMANAGEMENT,
        RMM = 1,
        SCHEDULED_TASKS = 2,
        MD = 3
    }
}
