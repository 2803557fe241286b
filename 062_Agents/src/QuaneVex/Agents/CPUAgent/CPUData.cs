using QuaneVex.Agents.Helpers.Windows;

namespace QuaneVex.Agents.CPUAgent
{
    /// <summary>
    /// Processor load between two samples of SystemInfo.GetTimes: the constructor takes the
    /// baseline, each Update() the load (percent) of every core and of all cores since the last call.
    /// </summary>
    public class CPUData
    {
        private long[] idle, total;

        public double[] CoreUsage { get; private set; }
        public double TotalUsage { get; private set; }

        public CPUData()
        {
            SystemInfo.GetTimes(out idle, out total);
            CoreUsage = new double[idle == null ? 0 : idle.Length];
        }

        public void Update()
        {
            long[] newIdle, newTotal;
            if (!SystemInfo.GetTimes(out newIdle, out newTotal) || idle == null)
                return;
            long sumIdle = 0, sumTotal = 0;
            for (int i = 0; i < newIdle.Length && i < idle.Length; i++)
            {
                long dIdle = newIdle[i] - idle[i], dTotal = newTotal[i] - total[i];
                CoreUsage[i] = dTotal > 0 ? 100.0 * (dTotal - dIdle) / dTotal : 0;
                sumIdle += dIdle;
                sumTotal += dTotal;
            }
            TotalUsage = sumTotal > 0 ? 100.0 * (sumTotal - sumIdle) / sumTotal : 0;
            idle = newIdle;
            total = newTotal;
        }
    }
}
