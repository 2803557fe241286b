namespace QuaneVex.Agents.PopConHealthAgent
{
    /// <summary>
    /// The type the part's loggers are named after. The agent itself (its attribute with name and
    /// GUID, its parameters and execute() around PopConLog.ToStringAdvanced) is not in the tree, so
    /// nothing here is written for it.
    /// </summary>
    internal class PopConHealthAgent
    {
    }
}
