/*
 * Pairs a PerformanceCounter with a running double total and an integer count of checks, both zero
 * at construction, which callers update to accumulate readings.
 */
using System.Diagnostics;

namespace QuaneVex.Agents.ActiveDirectoryCheckAgent
{
    class PerformanceContainer
    {
        private PerformanceCounter counter;

        public PerformanceCounter Counter
        {
            get { return counter; }
            set { counter = value; }
        }

        /// <summary>
        /// Nothing in this class changes SumValue or ChecksDone; they change only through their
        /// public setters.
        /// </summary>
        private double sumValue;

        public double SumValue
        {
            get { return sumValue; }
            set { sumValue = value; }
        }

        private int checksDone;

        public int ChecksDone
        {
            get { return checksDone; }
            set { checksDone = value; }
        }
 
        public PerformanceContainer(PerformanceCounter counter)
        {
            this.counter = counter;
            this.checksDone = 0;
            this.sumValue = 0;
        }
    }
}
