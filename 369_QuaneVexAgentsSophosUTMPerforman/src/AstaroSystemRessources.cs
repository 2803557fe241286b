/*
 * Groups system resource readings. Totals for RAM, swap, log disk and data disk are kept as
 * strings. Their usage figures, CPU usage and CPU load are kept as ints. No member converts,
 * validates or relates these values.
 */
namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    public class AstaroSystemRessources
    {
        /// <summary>
        /// The string totals have no initializer and are null until assigned. The int usage fields
        /// default to 0.
        /// </summary>
        string ramTotal;
        int ramUsage;
        string swapTotal;
        int swapUsage;
        int cpuUsage;
        /// <summary>
        /// Being an int, a fractional load must be rounded or scaled by the caller before it is
        /// stored.
        /// </summary>
        int cpuLoad;
        string logDiskTotal;
        string dataDiskTotal;
        /// <summary>
        /// Nothing links a usage figure to its matching total or bounds it. Any int, including
        /// negatives or values above 100, is accepted.
        /// </summary>
        int logDiskUsage;
        int dataDiskUsage;

        public string RamTotal
        {
            get
            {
                return ramTotal;
            }

            set
            {
                ramTotal = value;
            }
        }

        public int RamUsage
        {
            get
            {
                return ramUsage;
            }

            set
            {
                ramUsage = value;
            }
        }

        public string SwapTotal
        {
            get
            {
                return swapTotal;
            }

            set
            {
                swapTotal = value;
            }
        }

        public int SwapUsage
        {
            get
            {
                return swapUsage;
            }

            set
            {
                swapUsage = value;
            }
        }

        public int CpuUsage
        {
            get
            {
                return cpuUsage;
            }

            set
            {
                cpuUsage = value;
            }
        }

        public int CpuLoad
        {
            get
            {
                return cpuLoad;
            }

            set
            {
                cpuLoad = value;
            }
        }

        public string LogDiskTotal
        {
            get
            {
                return logDiskTotal;
            }

            set
            {
                logDiskTotal = value;
            }
        }

        public string DataDiskTotal
        {
            get
            {
                return dataDiskTotal;
            }

            set
            {
                dataDiskTotal = value;
            }
        }

        public int LogDiskUsage
        {
            get
            {
                return logDiskUsage;
            }

            set
            {
                logDiskUsage = value;
            }
        }

        public int DataDiskUsage
        {
            get
            {
                return dataDiskUsage;
            }

            set
            {
                dataDiskUsage = value;
            }
        }
    }
}
