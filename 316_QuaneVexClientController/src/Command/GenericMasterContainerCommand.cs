/*
 * Base for the master container commands: each subclass supplies a method name and an action. init
 * must be called with the container and properties before action does any work. isInitialized
 * enforces that order by logging and returning false while either reference is null, and every
 * shown subclass then returns null. The getX helpers forward to JsonTools to read optional fields
 * with a default.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Interfaces.Container;
using QuaneVex.Utilities;
using QuaneVex.Interfaces;
using QuaneVex.DataTypes.Domain;

// ReSharper disable once CheckNamespace

namespace QuaneVex.Client.Controller.Command
{
    internal abstract class GenericMasterContainerCommand : IMasterContainerCommand
    {
        protected IMasterContainer container;
        protected MasterContainerProperties properties;

        public abstract string getMethodName();

        public abstract JObject action(string containerId, JObject data);

        /// <summary>
        /// Can be called again to swap both references. Nothing is checked here, so passing null
        /// leaves the command uninitialized.
        /// </summary>
        public void init(IMasterContainer container, MasterContainerProperties properties)
        {
            this.container = container;
            this.properties = properties;
        }

        protected bool isInitialized()
        {
            // Both references are required, since subclasses use container for the call and
            // AttachContainerCommand also reads properties.
            bool result = container != null && properties != null;
            if (!result)
            {
                log4.Error(getMethodName() + " is not initialized");
            }
            return result;
        }

        protected bool getBool(JObject data, string key, bool def)
        {
            return JsonTools.getBool(data, key, def);
        }

        protected string getString(JObject data, string key, string def)
        {
            return JsonTools.getString(data, key, def);
        }

        protected int getInt(JObject data, string key, int def)
        {
            return JsonTools.getInt(data, key, def);
        }

        protected long getLong(JObject data, string key, long def)
        {
            return JsonTools.getLong(data, key, def);
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(GenericMasterContainerCommand));
    }
}
