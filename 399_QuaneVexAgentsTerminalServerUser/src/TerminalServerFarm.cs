/*
 * Groups one collection's servers by name and holds the collection's total session count, which is
 * the number of user entries read for it.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.TerminalServerUserLoadAgent
{
    public class TerminalServerFarm
    {
        public string Name { get => name; set => name = value; }
        public int TotalSessionCnt { get => totalSessionCnt; set => totalSessionCnt = value; }

        private string name = string.Empty;
        /// <summary>
        /// Stays at -1 until a session count is assigned, which tells it apart from a collection
        /// with zero sessions.
        /// </summary>
        private int totalSessionCnt = -1;

        public Dictionary<string, TerminalServer> Servers { get => servers; set => servers = value; }
        private Dictionary<string, TerminalServer> servers = new Dictionary<string, TerminalServer>();
    }
}
