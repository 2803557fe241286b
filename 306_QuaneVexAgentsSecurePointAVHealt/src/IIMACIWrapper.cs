/*
 * Declares COM apartment flags and the status codes for threat history entries; the health check
 * casts raw status numbers into EntryStatus and counts Exists, SharePoint and Unknown entries as
 * live infections.
 */
namespace QuaneVex.Agents.SecurePointAVHealthAgent
{
    public enum COINIT : uint
    {
        COINIT_MULTITHREADED = 0x0,
        COINIT_APARTMENTTHREADED = 0x2,
        COINIT_DISABLE_OLE1DDE = 0x4,
        COINIT_SPEED_OVER_MEMORY = 0x8
    }

    public enum EntryStatus
    {
        Exists = 0,
        NotExists = 1,
        Removed = 2,
        RemovedNoBackup = 3,
        Email = 4,
        EmailNoBackup = 5,
        SharePoint = 6,
        SharePointRemoved = 7,
        Ignored = 8,
        Unknown = 9999
    }
}
