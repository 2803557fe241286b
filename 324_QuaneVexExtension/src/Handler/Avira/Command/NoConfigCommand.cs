using System;
using QuaneVex.Extension.Avira;
using QuaneVex.Extension.Command;
using QuaneVex.Extension.Intern;
using QuaneVex.Extension.Intern.Avira;
using QuaneVex.Extension.Notifications;

namespace QuaneVex.Extension.Handler.Avira.Command
{
    /// <summary>
    /// Sets one of the IS_ switches, which are not part of Avira's active configuration: written as
    /// "1" or "0" under the key's name in the section QuaneVex of Avira's settings.
    /// </summary>
    class NoConfigCommand : ICommand
    {
        public AviraConfigKeys Key { get; }
        public bool Value { get; set; }

        public event EventHandler<Notification> Notification;
        public CommandState State { get; set; }

        public NoConfigCommand(AviraConfigKeys key, bool value)
        {
            Key = key;
            Value = value;
        }

        public bool Execute()
        {
            return WriteStringToActiveConfig.Write(this, Notification, Key, Value ? "1" : "0", Commands.WriteString, Commands.ReadString, "QuaneVex", Key.ToString());
        }
    }
}
