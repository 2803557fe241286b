// 336's contract layer (commands, payloads, providers), as Program, CommandManager, Communicator,
// DataCommand and the data providers use it: command types in QuaneVex.RemoteManagement,
// provider-side types in QuaneVex.RemoteManagement.DataProvider.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using QuaneVex.RemoteManagement.Authentication;

namespace QuaneVex.RemoteManagement
{
    /// <summary>
    /// The operations the server asks for (programs.md G). Sent and answered by name
    /// (DataCommand marks Command as a string enum).
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CommandType
    {
        UNKNOWN,
        PRELOAD,
        FEATURE_DETECTION,
        LIST_FOLDER,
        CREATE_FOLDER,
        SHOW_FOLDER_SIZE,
        MOVE_FILE,
        COPY_FILE,
        DELETE_FILE,
        DOWNLOAD_FILE,
        UPLOAD_FILE,
        GET_UPLOAD_DOWNLOAD_FILE_PROGRESS,
        STOP_UPLOAD_DOWNLOAD_FILE,
        START_PROCESS,
        STOP_PROCESS,
        LIST_EVENTLOG_TREE,
        LIST_EVENTS,
        LIST_DISKS,
        GET_DISK,
        LIST_NETWORKS,
        GET_NETWORK,
        LIST_CPU,
        LIST_RAM,
        LIST_PERFORMANCE_OVERVIEW
    }

    /// <summary>Room control sent on the "room" event.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum RoomMessageType
    {
        JOIN_ROOM,
        LEAVE_ROOM,
        LEFT_ROOM
    }

    /// <summary>Anything that arrives from the server: it belongs to one room.</summary>
    interface ICommand
    {
        string RoomId { get; }
    }

    interface IRoomCommand : ICommand
    {
        RoomMessageType Command { get; }
    }

    /// <summary>A data request of one session in one room, answered by filling ResponsePayload.</summary>
    interface IDataCommand : ICommand
    {
        string SessionId { get; }
        LocalCredentials LocalCredentials { get; }
        EntraIdCredentials EntraIdCredentials { get; }
        CommandType Command { get; }
        JObject RawRequestPayload { get; set; }
        IRequestPayload RequestPayload { get; set; }
        IResponsePayload ResponsePayload { get; set; }
        bool SkipCredentials { get; set; }
    }

    /// <summary>Marker for a typed request payload, converted from RawRequestPayload by its provider.</summary>
    interface IRequestPayload
    {
    }

    /// <summary>A reply: its result and the JSON put into the "data" call as responsePayload.</summary>
    interface IResponsePayload
    {
        DataProvider.ResultPayload Result { get; }
        JObject ToJson();
    }

    /// <summary>
    /// Handles the commands it supports. Providers register a factory with CommandManager in a
    /// static registerOnCommandManager(); one instance serves a session until a command it does not
    /// support arrives, then it is disposed.
    /// </summary>
    interface IDataProvider : IDisposable
    {
        IResponsePayload execute(IDataCommand command);
        bool isSupported(IDataCommand command);
    }

    interface IDataSender
    {
        bool publish(IDataCommand command);
        bool publish(string method, object data);
    }

    interface IDataReceiver
    {
        void onData(Func<ICommand, bool> onDataHandler);
    }
}

namespace QuaneVex.RemoteManagement.DataProvider
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResultType
    {
        OK,
        ERROR
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ErrorCode
    {
        NONE,
        UNKNOWN,
        COMMAND_FAILED,
        COMMAND_NOT_FOUND,
        COMMAND_NOT_SUPPORTED,
        INVALID_CREDENTIALS,
        INVALID_ENTRAID_CREDENTIALS,
        NOT_AN_ADMINISTRATOR
    }

    /// <summary>Kind of an explorer entry.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FileType
    {
        ROOT,
        DRIVE,
        DIRECTORY,
        FILE
    }

    /// <summary>Kind of a node of the event log tree.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EventType
    {
        RootWindows,
        RootAppAndServices,
        Folder,
        Protocol
    }

    /// <summary>Outcome of a command: OK by default; on error a code and a message.</summary>
    public class ResultPayload
    {
        public ResultType Type { get; set; } = ResultType.OK;
        public ErrorCode Code { get; set; } = ErrorCode.NONE;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>Puts a result under "Result", so that a payload built by hand starts with it.</summary>
    public class ResultPayloadWrapper<T>
    {
        public ResultPayloadWrapper(T result)
        {
            Result = result;
        }

        public T Result { get; }
    }

    public class KeyValueWrapper<TKey, TValue>
    {
        public KeyValueWrapper(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; }
        public TValue Value { get; }
    }

    /// <summary>Reply to a failed command: an ERROR result with the code and the exception's message.</summary>
    class ErrorResponsePayload : IResponsePayload
    {
        public ErrorResponsePayload(Exception exception, ErrorCode code)
        {
            Result = new ResultPayload
            {
                Type = ResultType.ERROR,
                Code = code,
                Message = exception?.Message ?? string.Empty
            };
        }

        public ResultPayload Result { get; }

        public JObject ToJson()
        {
            return JObject.FromObject(this);
        }
    }

    /// <summary>An exception that carries the error code the reply reports.</summary>
    class CodeException : Exception
    {
        public CodeException(string message, ErrorCode code) : base(message)
        {
            Code = code;
        }

        public ErrorCode Code { get; }
    }

    /// <summary>Serves a command no provider registered for: answers COMMAND_NOT_FOUND.</summary>
    class EmptyDataProvider : IDataProvider
    {
        public IResponsePayload execute(IDataCommand command)
        {
            return new ErrorResponsePayload(new Exception($"command {command.Command} is not supported"), ErrorCode.COMMAND_NOT_FOUND);
        }

        /// <summary>Never keeps the session: the next command looks for a real provider again.</summary>
        public bool isSupported(IDataCommand command)
        {
            return false;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A running upload or download, polled by GET_UPLOAD_DOWNLOAD_FILE_PROGRESS.</summary>
    interface IRemoteTransfer : IDisposable
    {
        int Progress { get; }
        long BytesTransferred { get; }
        long BytesTotal { get; }
        string State { get; }
        string Result { get; }
        Exception Error { get; }
    }
}
