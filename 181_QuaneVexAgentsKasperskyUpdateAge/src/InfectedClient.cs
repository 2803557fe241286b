using System;

namespace QuaneVex.Agents.KasperskyUpdateAgent
{
    /// <summary>
    /// One virus detection on a host, from the Security Center's event table.
    /// </summary>
    class InfectedClient
    {
        public string Name { get; set; } = string.Empty;
        public DateTime Date { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string VirusName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
    }
}
