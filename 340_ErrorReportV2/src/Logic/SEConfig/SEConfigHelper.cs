/*
 * Reads the product's local configuration. The install path comes from a registry value, and the
 * proxy, customer and connection settings come from se3_mac.conf and se3_cc.conf in its config
 * folder. Each reader checks that its file exists in that folder, passes only the file name to
 * PropertyReader, and copies the properties into a settings object. getProxySettings prefers
 * se3_mac.conf over se3_cc.conf and returns null when neither exists, whereas readCC and readMac
 * return an unfilled object. GetSensorHubId and GetCCCredentials are both derived from readCC.
 */
using ErrorReportV2.Classes;
using log4net;
using Microsoft.Win32;
using QuaneVex.Utilities;
using System;
using System.IO;
using System.Reflection;

namespace ErrorReportV2.Logic.SEConfig
{
    public static class SEConfigHelper
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Gets the config path from the registry, commonly "C:\Users\Public\QuaneVex3\config"
        /// </summary>
        /// <returns></returns>
        public static String getConfigPathWithRegistry()
        {
            string pathProperty = String.Empty;

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuaneVex", RegistryKeyPermissionCheck.ReadSubTree))
                {
                    // If the key is missing, OpenSubKey returns null; if the Path value is
                    // missing, GetValue returns null. Either way the NullReferenceException is
                    // caught and logged, and pathProperty stays empty.
                    pathProperty = key.GetValue("Path").ToString();
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to read config path from registry: " + e.Message);
            }

            // After a failure the empty path combines to just "config", which is relative to the
            // current working directory.
            pathProperty = Path.Combine(pathProperty, "config");

            return pathProperty;
        }

        public static ProxySettings getProxySettings()
        {
            string path = getConfigPathWithRegistry();
            ProxySettings settings = new ProxySettings();

            // se3_mac.conf is checked first, so on a machine that has both files the proxy
            // settings come from it.
            if (File.Exists(Path.Combine(path, "se3_mac.conf")))
            {
                //preparing connection
                PropertyReader read = new PropertyReader("se3_mac.conf");

                // The proxy is described by the same six keys in either file.
                settings.mode = read.readProperty("proxyType");
                settings.url = read.readProperty("proxyUrl");
                settings.port = read.readProperty("proxyPort");
                settings.domain = read.readProperty("proxyDomain");
                settings.user = read.readProperty("proxyUser");
                settings.password = read.readProperty("proxyPassword");

                return settings;
            } 
            else if (File.Exists(Path.Combine(path, "se3_cc.conf")))
            {
                //preparing connection
                PropertyReader read = new PropertyReader("se3_cc.conf");

                settings.mode = read.readProperty("proxyType");
                settings.url = read.readProperty("proxyUrl");
                settings.port = read.readProperty("proxyPort");
                settings.domain = read.readProperty("proxyDomain");
                settings.user = read.readProperty("proxyUser");
                settings.password = read.readProperty("proxyPassword");

                return settings;
            }
            else
            {
                // null means neither config file exists, so callers must check for it before using
                // the settings.
                return null;
            }
        }

        public static Config.SE3_CC readCC()
        {
            string path = getConfigPathWithRegistry();
            Config.SE3_CC config = new Config.SE3_CC();

            if (File.Exists(Path.Combine(path, "se3_cc.conf")))
            {
                //preparing connection
                PropertyReader read = new PropertyReader("se3_cc.conf");

                // new Guid throws on missing or malformed text and Convert.ToInt32 on non-numeric
                // text. Nothing here catches these, so they reach the caller.
                config.Customer = Convert.ToInt32(read.readProperty("customer"));
                config.Guid = new Guid(read.readProperty("guid"));
                config.ParentGuid = new Guid(read.readProperty("parentGuid"));
                config.SecretKey = new Guid(read.readProperty("secretKey"));
            }
            // Without se3_cc.conf the object is returned exactly as constructed.
            return config;
        }

        public static Config.SE3_MAC readMac()
        {
            string path = getConfigPathWithRegistry();
            Config.SE3_MAC config = new Config.SE3_MAC();

            if (File.Exists(Path.Combine(path, "se3_mac.conf")))
            {
                //preparing connection
                PropertyReader read = new PropertyReader("se3_mac.conf");

                config.ServletUrl = read.readProperty("servletUrl");
                config.QueueUrl = read.readProperty("queueUrl");
                config.PushUrl = read.readProperty("pushUrl");
            }
            return config;
        }

        public static string GetSensorHubId()
        {
            return readCC().Guid.ToString();    
        }

        public static CCCredentials GetCCCredentials()
        {
            Config.SE3_CC config_cc = readCC();

            // A customer of 0 and a secret key equal to Guid.Empty count as unset and are returned
            // as null.
            return new CCCredentials
            {
                CustomerNumber = config_cc.Customer != 0 ? config_cc.Customer.ToString() : null,
                SecretKey = config_cc.SecretKey != Guid.Empty ? config_cc.SecretKey.ToString() : null
            };
        }

    }
}
