/*
 * Request payload carrying the single DiskPayload a disk command refers to.
 */
namespace QuaneVex.RemoteManagement.DataProvider.disk
{
    class DiskRequestPayload: IRequestPayload
    {
        public DiskPayload Disk { get; set; }
    }
}
