namespace QuaneVex.Agents.Helpers.Windows
{
    /// <summary>Physical memory in bytes, as GlobalMemoryStatusEx reports it.</summary>
    public class RAMData
    {
        public ulong TotalPhysicalMemory { get; set; }
        public ulong AvailablePhysicalMemory { get; set; }
        /// <summary>Memory in use, in % of the physical memory (0 when nothing was read).</summary>
        public double Percentage => TotalPhysicalMemory == 0 ? 0 : System.Math.Round(100.0 * (TotalPhysicalMemory - AvailablePhysicalMemory) / TotalPhysicalMemory, 2);
    }
}
