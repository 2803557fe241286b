/*
 * Holds the caption, status and failure of one logical disk in a pool. The status starts as
 * NotPresent and the failure as Undefined, the enum's zero value.
 */
namespace QuaneVex.Agents.DatacoreHealthAgent
{
    public class LogicalPoolDisk
    {
        string extendedCaption = string.Empty;
        LogicalDiskStatus diskStatus = LogicalDiskStatus.NotPresent;
        LogicalDiskFailure diskFailure;

        public string ExtendedCaption { get => extendedCaption; set => extendedCaption = value; }
        public LogicalDiskStatus DiskStatus { get => diskStatus; set => diskStatus = value; }
        public LogicalDiskFailure DiskFailure { get => diskFailure; set => diskFailure = value; }
    }
}
