/*
 * Holds one connector's name with its maximum, current and busy thread counts read from the status
 * XML; each count stays -1 until assigned, so -1 means not yet filled.
 */
using System;

namespace QuaneVex.Agents.TomcatHealthAgent
{
    public class TomcatConnection
    {
        private string connName = String.Empty;
        private int maxThreads = -1;
        private int curThreads = -1;
        private int busyThreads = -1;

        public string ConnName { get => connName; set => connName = value; }
        public int MaxThreads { get => maxThreads; set => maxThreads = value; }
        public int CurThreads { get => curThreads; set => curThreads = value; }
        public int BusyThreads { get => busyThreads; set => busyThreads = value; }
    }
}
