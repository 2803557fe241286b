/*
 * Accumulates CPU samples: each Update adds one total reading and one per-core array to running
 * sums and counts the call, so callers get averages by dividing the sums by Checks.
 */
using System;

namespace QuaneVex.Agents.hypervhypervisorcpuagent
{
    public class CPUData
    {

        private int checks;
        private double totalCPU;
        private double[] coreCPU;

        public int Checks { get => checks; set => checks = value; }
        public double TotalCPU { get => totalCPU; set => totalCPU = value; }
        public double[] CoreCPU { get => coreCPU; set => coreCPU = value; }

        /// <summary>
        /// The per-core array is sized from the first non-null input; a later input that is shorter
        /// or null throws on indexing, which ends the loop and leaves the remaining core sums
        /// unchanged.
        /// </summary>
        public void Update(double totalCPU, double[] coreCPU)
        {
            checks++;
            TotalCPU += totalCPU;

            if (coreCPU != null && CoreCPU == null)
            {
                CoreCPU = new double[coreCPU.Length];
            }

            if (CoreCPU != null)
            {
                for (int c = 0; c < CoreCPU.Length; c++)
                {
                    try
                    {
                        CoreCPU[c] += coreCPU[c];
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }
        }
    }
}
