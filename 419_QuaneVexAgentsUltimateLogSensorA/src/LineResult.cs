/*
 * Holds an ordered list of relevant lines plus positive and negative line counters, starting empty
 * and zero.
 */
using QuaneVex.Agents.Helpers.Windows.LogAnalyser;
using System.Collections.Generic;

namespace QuaneVex.Agents.UltimateLogSensorAgent
{
    class LineResult
    {
        public LinkedList<LineInfo> relevantLines = new LinkedList<LineInfo>();
        public int posLines = 0;
        public int negLines = 0;
    }
}
