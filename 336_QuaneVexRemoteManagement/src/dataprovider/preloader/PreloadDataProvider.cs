using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using QuaneVex.RemoteManagement.DataProvider;

namespace QuaneVex.RemoteManagement.DataProvider.preloader
{
    internal class PreloadDataProvider : IDataProvider
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private static readonly List<CommandType> SUPPORTED_COMMANDS = new List<CommandType>
        {
            CommandType.PRELOAD
        };

        public static void registerOnCommandManager()
        {
            foreach (CommandType commandType in SUPPORTED_COMMANDS)
            {
                CommandManager.registerDataProvider(commandType, () => { return new PreloadDataProvider(); });
            }
        }

        public IResponsePayload execute(IDataCommand command)
        {
            var tasks = new List<Task>();
            foreach (var type in TypeHelper.GetTypesWithInterface(Assembly.GetExecutingAssembly()))
            {
                try
                {
                    var method = type.GetMethod("preloadData");
                    if (method != null)
                    {
                        tasks.Add(Task.Run(() =>
                        {
                            try
                            {
                                method.Invoke(null, new object[] { });
                            }
                            catch (System.Exception e)
                            {
                                log.Debug("Preaload DataProvider inside run:" + e.Message + ",StackTrace: " + e.StackTrace);
                            }
                            return true;
                        }));
                    }
                }
                catch (System.Exception e)
                {
                    log.Debug("Preaload DataProvider:" + e.Message + ",StackTrace: " + e.StackTrace);
                }
            }
            try
            {
                Task.WaitAll(tasks.ToArray());
            }
            catch (System.Exception e)
            {
                log.Debug("Preaload DataProvider:" + e.Message + ",StackTrace: " + e.StackTrace);
            }

            return new PreloadResponsePayload();
        }
        public bool isSupported(IDataCommand command)
        {
            return SUPPORTED_COMMANDS.Contains(command.Command);
        }

        public void Dispose()
        {
        }
    }
    internal class PreloadResponsePayload : IResponsePayload
    {
        public ResultPayload Result
        {
            get { return new ResultPayload(); }
        }
        public JObject ToJson() { return JObject.FromObject(this); }
    }
}
