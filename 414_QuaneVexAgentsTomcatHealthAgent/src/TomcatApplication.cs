/*
 * Holds one application's name, run state and session count parsed from the manager's text list;
 * the count stays -1 until set.
 */
using System;

namespace QuaneVex.Agents.TomcatHealthAgent
{
    public class TomcatApplication
    {
        private string name = String.Empty;
        private string status = String.Empty;
        private int activeSessions = -1;

        public string Name { get => name; set => name = value; }
        public string Status { get => status; set => status = value; }
        public int ActiveSessions { get => activeSessions; set => activeSessions = value; }
    }
}
