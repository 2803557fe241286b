/*
 * Holds one server's name and the list of usernames with a session on it.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.TerminalServerUserLoadAgent
{
    public class TerminalServer
    {
        public string Name { get => name; set => name = value; }
        public List<string> UserSessions { get => userSessions; set => userSessions = value; }

        private string name = string.Empty;
        private List<string> userSessions = new List<string>();
    }
}
