using System;

namespace QuaneVex.RemoteManagement.DataProvider.explorer
{
    class FileTransferResponsePayload : ExplorerResponsePayload
    {
        //  progress: int,  (0 bis 100)
        //  result: Result | string|null ,,  (if progress is 100 otherwise it is null)

        public int Progress { get; set; }

        public long BytesTransferred { get; set; }

        public long BytesTotal { get; set; }

        public string Type { get; set; }

        public string State { get; set; }

        public string TransferResult { get; set; }

    }
}
