/*
 * Opens HKLM\Software\NetMail Secure for writing and sets noNMSPlugin when any subkey name
 * contains "plugin", ignoring case. The Result passed in is returned unchanged, and registry
 * errors are logged rather than rethrown.
 */
using System;
using QuaneVex.DataTypes.Agents;
using System.Net.Sockets;
using log4net;
using QuaneVex.DataTypes;
using Newtonsoft.Json;
using System.Security.AccessControl;
using System.Security.Permissions;
using Microsoft.Win32;

namespace QuaneVex.Agents.NetMailSecureHealthAgent
{
    class NetmailSecureFuncs
    {
        //logger
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetMailSecureHealthAgent));
        /// <summary>
        /// Once a call finds a plugin subkey, this stays true; nothing resets it.
        /// </summary>
        bool noNMSPlugin = false;
        public Result getNetMailSecureHealth(String IP, String Comm, Result result)
        {
            try
            {
                RegistryKey NMS = Registry.LocalMachine.OpenSubKey(@"Software\NetMail Secure", true);
                foreach(String subkey in NMS.GetSubKeyNames())
                if (subkey.ToLower().Contains("plugin"))
                        noNMSPlugin = true;
            }
            catch (Exception)
            {
                 // A missing key makes OpenSubKey return null, and the resulting exception ends up
                 // here too.
                 log4.Error("Keine NMS Plugin gefunden." + Environment.NewLine); 
            }
            return result;
        }
    }
}
