namespace QuaneVex.Agent.Generics
{
    /// <summary>
    /// Failure kind of a legacy agent's failed event, turned into its error code by GenericAgent.ExecuteCode(Enum)
    /// (379: the device is offline or its status can't be read).
    /// </summary>
    public enum ExecuteEventStatus
    {
        failedDefect = 1,
    }
}
