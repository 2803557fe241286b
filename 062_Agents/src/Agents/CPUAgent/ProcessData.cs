/*
 * Keeps a process's previous and current kernel time, user time and tick count, and turns their
 * deltas into a usage figure capped at 100; callers fill both Old and New values before calling
 * getUsage.
 */
using System;

namespace Agents.CPUAgent
{
    class ProcessData
    {
        long kernelNew;
        public long KernelNew
        {
            get { return kernelNew; }
            set { kernelNew = value; }
        }
        long kernelOld;
        public long KernelOld
        {
            get { return kernelOld; }
            set { kernelOld = value; }
        }
        long userNew;
        public long UserNew
        {
            get { return userNew; }
            set { userNew = value; }
        }
        long userOld;
        public long UserOld
        {
            get { return userOld; }
            set { userOld = value; }
        }
        int oldTick;
        public int OldTick
        {
            get { return oldTick; }
            set { oldTick = value; }
        }
        int newTick;
        public int NewTick
        {
            get { return newTick; }
            set { newTick = value; }
        }

        /// <summary>
        /// Sums the kernel and user deltas and divides by 100 times the processor count times the
        /// tick delta, e.g. 3000 plus 1000 over 2 processors and 10 ticks gives 4000 / 2000 = 2.
        /// </summary>
        public double getUsage()
        {
            double value = (kernelNew - kernelOld +
                userNew - userOld) /
            (100 * Environment.ProcessorCount *
            (newTick - oldTick));

            if (value > 100)
            {
                value = 100;
            }

            return value;
        }
    }
}
