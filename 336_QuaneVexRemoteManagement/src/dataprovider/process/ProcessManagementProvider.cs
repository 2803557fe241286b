using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using QuaneVex.RemoteManagement.DataProvider.process;

namespace QuaneVex.RemoteManagement.DataProvider.process
{
    internal class ProcessManagementProvider : IDataProvider
    {
        private static readonly List<CommandType> SUPPORTED_COMMANDS = new List<CommandType>
        {
            CommandType.START_PROCESS,
            CommandType.STOP_PROCESS
        };

        public static void registerOnCommandManager()
        {
            foreach (CommandType commandType in SUPPORTED_COMMANDS)
            {
                CommandManager.registerDataProvider(commandType, () =>
                {
                    return new ProcessManagementProvider();
                });
            }
        }

        public IResponsePayload execute(IDataCommand command)
        {
            if (command.RequestPayload == null)
            {
                command.RequestPayload = command.RawRequestPayload.ToObject<ProcessRequestPayload>();
            }

            ProcessRequestPayload? payload = (ProcessRequestPayload?) command.RequestPayload;
            switch (command.Command)
            {
                case CommandType.STOP_PROCESS:
                    return stopProcess(payload);
                case CommandType.START_PROCESS:
                    return startProcess(payload);
                default:
                    return new ProcessResponsePayload(ResultType.ERROR, string.Empty) {Result = {Code = ErrorCode.COMMAND_NOT_FOUND}};
            }
        }

        public bool isSupported(IDataCommand command)
        {
            return SUPPORTED_COMMANDS.Contains(command.Command);
        }

        private ProcessResponsePayload stopProcess(ProcessRequestPayload requestPayload)
        {
            ProcessResponsePayload response = new ProcessResponsePayload();
            try
            {
                using (var process = Process.GetProcessById((int)requestPayload.Process.ProcessId))
                {
                    response.addProcess(new ProcessPayload { ProcessId = (uint)process.Id, Name = process.ProcessName });
                    process.CloseMainWindow();
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.WaitForExit(10000);
                            process.Kill();
                        }
                    }
                    catch (Exception)
                    {

                    }
                    
                }

                response.Result.Type = ResultType.OK;
            }
            catch (Exception ex)
            {
                response.Result.Type = ResultType.ERROR;
                response.Result.Message = ex.Message;
            }

            return response;
        }

        private ProcessResponsePayload startProcess(ProcessRequestPayload requestPayload)
        {
            ProcessResponsePayload response = new ProcessResponsePayload();
            try
            {
                using (var process = System.Diagnostics.Process.Start(requestPayload.Process.ExecutablePath))
                {
                    response.addProcess(new ProcessPayload
                    {
                        Name = process.ProcessName,
                        ProcessId = (uint) process.Id,
                        CreatingProcessId = 0,
                        HandleCount = (uint) process.HandleCount,
                        ThreadCount = (uint) process.Threads.Count,
                        ElapsedSeconds = (ulong)0
                    });
                }

                response.Result.Type = ResultType.OK;
            }
            catch (Exception ex)
            {
                response.Result.Type = ResultType.ERROR;
                response.Result.Message = ex.Message;
            }

            return response;
        }

        public void Dispose()
        {
        }
    }
}
