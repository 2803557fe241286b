namespace QuaneVex.Agents.GDataManagementServerAgent
{
    /// <summary>
    /// Error of a G DATA report (column Error, cast from int; -1 when the column is empty).
    /// None is 0 (InfectedClient's default), the others follow in the order the agent names them.
    /// </summary>
    public enum ReportError
    {
        None, VirusDatabaseCorrupt, ScannerCorrupt,
    }
}
