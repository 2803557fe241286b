namespace QuaneVex.Agent.Generics
{
    /// <summary>
    /// Outcome of a legacy agent's run, turned into its error code by GenericAgent.ExecuteCode(Enum) (278).
    /// </summary>
    public enum ExecuteState
    {
        OK = 0,
        Error = 1,
    }
}
