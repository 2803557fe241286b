namespace QuaneVex.Agents.Helpers.Windows
{
    /// <summary>Physical memory in bytes, as GlobalMemoryStatusEx reports it.</summary>
    public class RAMData
    {
        public ulong TotalPhysicalMemory { get; set; }
        public ulong AvailablePhysicalMemory { get; set; }
    }
}
