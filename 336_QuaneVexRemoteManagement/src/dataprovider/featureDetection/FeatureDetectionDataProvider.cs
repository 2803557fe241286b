using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using NLog;
using QuaneVex.RemoteManagement.DataProvider;

namespace QuaneVex.RemoteManagement.DataProvider.featureDetection
{
    internal class FeatureDetectionDataProvider : IDataProvider
    {
        private static readonly List<CommandType> SUPPORTED_COMMANDS = new List<CommandType>
        {
            CommandType.FEATURE_DETECTION
        };

        public static void registerOnCommandManager()
        {
            foreach (CommandType commandType in SUPPORTED_COMMANDS)
            {
                CommandManager.registerDataProvider(commandType, () => { return new FeatureDetectionDataProvider(); });
            }
        }

        public bool isSupported(IDataCommand command)
        {
            return SUPPORTED_COMMANDS.Contains(command.Command);
        }

        public IResponsePayload execute(IDataCommand command)
        {
            FeatureDetectionResponsePayload response = new FeatureDetectionResponsePayload();
            response.AvailableCommands = Enum.GetNames(typeof(CommandType));
            return response;
        }

        public void Dispose()
        {
        }
    }
    internal class FeatureDetectionResponsePayload : IResponsePayload
    {
        public ResultPayload Result
        {
            get {return new ResultPayload(); }
        }
        public string[] AvailableCommands { get; set; } = new string[] {};
        public JObject ToJson() { return JObject.FromObject(this); }
    }
}
