using NLog;
using QuaneVex.RemoteManagement.DataProvider.explorer.RemoteTransfer;
using System;
using System.Collections.Concurrent;

namespace QuaneVex.RemoteManagement.DataProvider.explorer
{
    class FileTransferManager : IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private ConcurrentDictionary<int, IRemoteTransfer> active { get; } = new ConcurrentDictionary<int, IRemoteTransfer>();

        public IResponsePayload download(FilePayload from, FilePayload to)
        {
            int hash = getHash(from, to);
            log.Debug("{hash}: start download of {from} to {to}", hash, from.Path, to.Path);

            FileDownload fileDownload = new FileDownload(from.Path, to.Path);
            if (active.TryRemove(hash, out IRemoteTransfer previous))
            {
                previous.Dispose();
            }
            active[hash] = fileDownload;
            return getProgress(from, to);
        }

        public IResponsePayload upload(FilePayload from, FilePayload to)
        {
            int hash = getHash(from, to);
            log.Debug("{hash}: start upload of {from} to {to}", hash, from.Path, to.Path);

            FileUpload fileUpload = new FileUpload(from.Path, to.Path);
            if (active.TryRemove(hash, out IRemoteTransfer previous))
            {
                previous.Dispose();
            }
            active[hash] = fileUpload;
            return getProgress(from, to);
        }

        public IResponsePayload stop(FilePayload from, FilePayload to)
        {
            int hash = getHash(from, to);
            log.Debug("{hash}: stop transfer of {from} to {to}", hash, from.Path, to.Path);

            if (active.ContainsKey(hash))
            {
                active[hash].Dispose();
            }
            return getProgress(from, to);
        }

        public IResponsePayload getProgress(FilePayload from, FilePayload to)
        {
            int hash = getHash(from, to);
            log.Debug("{hash}: get progress of {from} to {to}", hash, from.Path, to.Path);

            FileTransferResponsePayload response = new FileTransferResponsePayload();
            response.File = from;

            if (!active.ContainsKey(hash))
            {
                response.Result.Type = ResultType.ERROR;
                response.Result.Code = ErrorCode.UNKNOWN;
                response.Result.Message = "file transfer not found";
                return response;
            }

            IRemoteTransfer task = active[hash];
            response.Progress = task.Progress;
            response.BytesTransferred = task.BytesTransferred;
            response.BytesTotal = task.BytesTotal;
            response.State = task.State;
            if (task is FileDownload)
            {
                response.Type = "DOWNLOAD";
                log.Debug("Type Download");
            } else if (task is FileUpload)
            {
                response.Type = "UPLOAD";
                log.Debug("Type Upload");
            }

            log.Debug($"{hash}: progress in percent is {response.Progress}");

            if (task.Error != null)
            {
                log.Debug($"{hash}: progress has error {task.Error}");
                response.Result.Type = ResultType.ERROR;
                response.Result.Code = ErrorCode.UNKNOWN;
                response.Result.Message = task.Error.Message;

                if (task.Error.InnerException != null)
                {
                    response.Result.Message += " " + task.Error.InnerException.Message;
                    log.Debug($"{hash}: {task.Error.InnerException.Message}");
                }

            } else if (!string.IsNullOrEmpty(task.Result))
            {
                response.TransferResult = task.Result;

                log.Debug("{hash}: progress result is {progress}", hash, task.Result);
            }

            return response;
        }

        private int getHash(FilePayload from, FilePayload to)
        {
            return from.Path.GetHashCode() + to.Path.GetHashCode();
        }

        public void Dispose()
        {
            foreach (var transfer in active.Values)
            {
                transfer.Dispose();
            }
        }
    }
}
