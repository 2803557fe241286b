namespace QuaneVex.Agents.PopConHealthAgent
{
    /// <summary>
    /// The type the part's loggers are named after.
    /// </summary>
    internal class PopConHealthAgent
    {
    }
}
