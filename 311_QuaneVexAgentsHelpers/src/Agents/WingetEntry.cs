namespace QuaneVex.Agents.Helpers.Agents
{
    /// <summary>
    /// One row of winget's list/upgrade table; Available is empty when no newer version is offered.
    /// </summary>
    public class WingetEntry
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public string Version { get; set; }
        public string Available { get; set; }
    }
}
