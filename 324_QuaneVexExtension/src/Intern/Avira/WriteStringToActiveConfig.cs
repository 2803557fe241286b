using log4net;
using System;
using System.Linq;
using System.Reflection;
using QuaneVex.Extension.Avira;
using QuaneVex.Extension.Command;
using QuaneVex.Extension.Notifications;
using QuaneVex.Extension.Notifications.Avira;

namespace QuaneVex.Extension.Intern.Avira
{
    /// <summary>
    /// Writes a setting into Avira's active configuration (the key's name is its identifier there).
    /// </summary>
    class WriteStringToActiveConfig : ICommand
    {
        static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public AviraConfigKeys Key { get; }
        public string Value { get; set; }

        public event EventHandler<Notification> Notification;
        public CommandState State { get; set; }

        public WriteStringToActiveConfig(AviraConfigKeys key, string value)
        {
            Key = key;
            Value = value;
        }

        public bool Execute()
        {
            return Write(this, Notification, Key, Value, Commands.WriteStringToActiveConfig, Commands.ReadStringFromActiveConfig, Key.ToString());
        }

        /// <summary>
        /// Calls the Configuration class's method write with the address and the value, reads the
        /// value back with read and reports both in a SetConfigNotification; return code 0 is success.
        /// </summary>
        internal static bool Write(object sender, EventHandler<Notification> notify, AviraConfigKeys key, string value, Commands write, Commands read, params object[] address)
        {
            try
            {
                int code = Convert.ToInt32(WmiHelper.Invoke(AviraWMIClass.Configuration, write.ToString(), address.Concat(new object[] { value }).ToArray()));
                string active = WmiHelper.Invoke(AviraWMIClass.Configuration, read.ToString(), address)?.ToString();
                notify?.Invoke(sender, new SetConfigNotification(key, code == 0, value, code) { ActiveValue = active });
                return code == 0;
            }
            catch (Exception ex)
            {
                logger.Error("Writing avira setting " + key + " failed.", ex);
                notify?.Invoke(sender, new SetConfigNotification(key, false, value, -1));
                return false;
            }
        }
    }
}
