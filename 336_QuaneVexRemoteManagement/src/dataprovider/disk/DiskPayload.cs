/*
 * Holds one disk's figures for the disk responses: name, model, capacity, read and write
 * throughput, percent busy times, average response time in milliseconds (-1 when nothing was
 * sampled), and system and page-file flags.
 */
namespace QuaneVex.RemoteManagement.DataProvider.disk
{
    class DiskPayload
    {
        public string Name { get; set; }
        public ulong PercentDiskTime { get; set; }
        public ulong PercentDiskWriteTime { get; set; }
        public ulong PercentDiskReadTime { get; set; }
        public ulong DiskWriteBytesPersec { get; set; }
        public ulong DiskReadBytesPersec { get; set; }
        public string Model { get; set; }
        public double AvgResponseTime { get; set; }
        public ulong Capacity { get; set; }
        public bool IsSystem { get; set; }
        public bool HasPageFile { get; set; }
    }
}
