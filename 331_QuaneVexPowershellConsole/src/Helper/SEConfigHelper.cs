/*
 * Locates the config directory through the registry and uses PropertyReader to read proxy,
 * connection and identity values from se3_mac.conf or se3_cc.conf in it. Every reader calls
 * getConfigPathWithRegistry afresh, so each call repeats the registry lookup and file checks. The
 * readers return plain objects: ProxySettings for proxy data, and SE3_MAC and SE3_CC for the two
 * files, with any property not read left at its default. getProxySettings returns null when
 * neither file exists, while readCC and readMac return objects holding only defaults when their
 * file is missing.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using QuaneVex.Utilities;
using log4net;

namespace QuaneVex.Powershell.Console.Helper
{
    /// <summary>
    /// This Helper class helps to read SE config
    /// </summary>
    public static class SEConfigHelper
    {
        /// <summary>
        /// Resolves to SEConfigHelper, since the initializer runs in the class's static
        /// constructor.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Read path to Back of QuaneVex from WinRegestry
        /// </summary>
        /// <returns>Path to config</returns>
        public static string getConfigPathWithRegistry()
        {
            string seConfigPath = string.Empty;
            try
            {
                // If the key is missing, OpenSubKey returns null and the GetValue call throws; a
                // missing Path value makes ToString throw. Both are logged and leave seConfigPath
                // empty.
                using (RegistryKey mitKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\QuaneVex",RegistryKeyPermissionCheck.ReadSubTree))
                {
                    seConfigPath = mitKey.GetValue("Path").ToString();
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to read config path from registry: " + e.Message);
            }
            // A registry value of D:\App yields D:\App\config; after a failure the result is the
            // relative path "config", resolved against the process's current directory.
            seConfigPath = Path.Combine(seConfigPath, "config");
            return seConfigPath;
        }

        /// <summary>
        /// Check if proxy is set in config. Proxy is set if proxy type != "NO"
        /// </summary>
        /// <param name="proxySettings"></param>
        /// <returns></returns>
        public static bool isProxySet(ProxySettings proxySettings)
        {
            log.Debug("Proxy mode is " + proxySettings.mode);
            // The match is exact and case-sensitive, so "no" or an empty mode counts as a set
            // proxy. A null argument throws at the log line above.
            if (proxySettings.mode == "NO")
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Read proxy settings from config
        /// </summary>
        /// <returns></returns>
        public static ProxySettings getProxySettings()
        {
            string pathToConfigDic = getConfigPathWithRegistry();
            ProxySettings proxySettings = new ProxySettings();
            // se3_mac.conf takes precedence, and se3_cc.conf is read only when it is absent; both
            // branches read the same six keys.
            if (File.Exists(Path.Combine(pathToConfigDic, "se3_mac.conf")))
            {
                PropertyReader propertyReader = new PropertyReader(pathToConfigDic, "se3_mac.conf");
                string proxyType = propertyReader.readProperty("proxyType");
                // Each key that readProperty returns as null keeps the ProxySettings default, so
                // an absent proxyType leaves mode "NO" and isProxySet false.
                if (proxyType != null)
                {
                    proxySettings.mode = proxyType;
                }
                string proxyUrl = propertyReader.readProperty("proxyUrl");
                if (proxyUrl != null)
                {
                    proxySettings.url = proxyUrl;
                }
                string proxyPort = propertyReader.readProperty("proxyPort");
                if (proxyPort != null)
                {
                    proxySettings.port = proxyPort;
                }
                string proxyDomain = propertyReader.readProperty("proxyDomain");
                if (proxyDomain != null)
                {
                    proxySettings.domain = proxyDomain;
                }
                string proxyUser = propertyReader.readProperty("proxyUser");
                if (proxyUser != null)
                {
                    proxySettings.user = proxyUser;
                }
                string proxyPassword = propertyReader.readProperty("proxyPassword");
                if (proxyPassword != null)
                {
                    proxySettings.password = proxyPassword;
                }
                return proxySettings;
            }
            else if (File.Exists(Path.Combine(pathToConfigDic, "se3_cc.conf")))
            {
                PropertyReader propertyReader = new PropertyReader(pathToConfigDic, "se3_cc.conf");
                string proxyType = propertyReader.readProperty("proxyType");
                if (proxyType != null)
                {
                    proxySettings.mode = proxyType;
                }
                string proxyUrl = propertyReader.readProperty("proxyUrl");
                if (proxyUrl != null)
                {
                    proxySettings.url = proxyUrl;
                }
                string proxyPort = propertyReader.readProperty("proxyPort");
                if (proxyPort != null)
                {
                    proxySettings.port = proxyPort;
                }
                string proxyDomain = propertyReader.readProperty("proxyDomain");
                if (proxyDomain != null)
                {
                    proxySettings.domain = proxyDomain;
                }
                string proxyUser = propertyReader.readProperty("proxyUser");
                if (proxyUser != null)
                {
                    proxySettings.user = proxyUser;
                }
                string proxyPassword = propertyReader.readProperty("proxyPassword");
                if (proxyPassword != null)
                {
                    proxySettings.password = proxyPassword;
                }
                return proxySettings;
            }
            else
            {
                // Callers must check for null before passing the result to isProxySet, which
                // dereferences it.
                return null;
            }
        }

        /// <summary>
        /// Read_CC from config file
        /// </summary>
        /// <returns></returns>
        public static SE3_CC readCC()
        {
            string pathToConfigDic = getConfigPathWithRegistry();
            // Returned with default values if se3_cc.conf does not exist.
            SE3_CC cc = new SE3_CC();
            if (File.Exists(Path.Combine(pathToConfigDic, "se3_cc.conf")))
            {
                PropertyReader propertyReader = new PropertyReader(pathToConfigDic, "se3_cc.conf");
                // Convert.ToInt32 turns a null value into 0 but throws FormatException on
                // non-numeric text; the Guid constructors throw on a missing or malformed value,
                // and nothing here catches them.
                cc.Customer = Convert.ToInt32(propertyReader.readProperty("customer"));
                cc.Guid = new Guid(propertyReader.readProperty("guid"));
                cc.ParentGuid = new Guid(propertyReader.readProperty("parentGuid"));
                cc.SecretKey = new Guid(propertyReader.readProperty("secretKey"));
            }
            return cc;
        }

        /// <summary>
        /// Read_MAC from config file
        /// </summary>
        /// <returns></returns>
        public static SE3_MAC readMac()
        {
            string pathToConfigDic = getConfigPathWithRegistry();
            SE3_MAC mac = new SE3_MAC();
            if (File.Exists(Path.Combine(pathToConfigDic, "se3_mac.conf")))
            {
                PropertyReader propertyReader = new PropertyReader(pathToConfigDic, "se3_mac.conf");
                // Only these three properties are filled, and the other SE3_MAC properties keep
                // their defaults; values are stored without the null checks used for proxy
                // settings.
                mac.ServletUrl = propertyReader.readProperty("servletUrl");
                mac.QueueUrl = propertyReader.readProperty("queueUrl");
                mac.PushUrl = propertyReader.readProperty("pushUrl");
            }
            return mac;
        }

        /// <summary>
        /// Read SensorHub Id from Config
        /// </summary>
        /// <returns>SensorHub Id</returns>
        public static string GetSensorHubId()
        {
            // Reads the whole se3_cc.conf file again on every call; without that file this returns
            // the string of Guid's default value.
            return readCC().Guid.ToString();
        }
    }


    
    /// <summary>
    /// Proxy settings
    /// </summary>
    public class ProxySettings
    {
        /// <summary>
        /// getProxySettings keeps these defaults for any key its file lacks; "NO" makes isProxySet
        /// report no proxy.
        /// </summary>
        public string mode { get; set; } = "NO";
        public string url { get; set; } = "";
        public string port { get; set; } = "";
        public string user { get; set; } = "";
        public string domain { get; set; } = "";
        public string password { get; set; } = "";
        /// <summary>
        /// Neither config file sets this, so getProxySettings always leaves it as "SE Proxy".
        /// </summary>
        public string type { get; set; } = "SE Proxy";
    }
    /// <summary>
    /// SE3_MAC object, represents SE3_MAC from configs
    /// </summary>
    public class SE3_MAC
    {
        //config stuff
        public int Customer { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Port { get; set; }
        public Guid SecretKey { get; set; }
        /// <summary>
        /// readMac fills only ServletUrl, QueueUrl and PushUrl of this class.
        /// </summary>
        public string ServletUrl { get; set; }
        public string QueueUrl { get; set; }
        public string PushUrl { get; set; }

        //proxy stuff
        public string ProxyType { get; set; }
        public string ProxyUrl { get; set; }
        public string ProxyPort { get; set; }
        public string ProxyDomain { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }

        //node specific
        public Guid Guid { get; set; }
    }

    /// <summary>
    /// SE3_CC object, represents SE3_CC from configs
    /// </summary>
    public class SE3_CC
    {
        //config stuff
        public int Customer { get; set; }
        public Guid SecretKey { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// readCC fills Customer, Guid, ParentGuid and SecretKey; it never sets the name,
        /// description, port or proxy properties.
        /// </summary>
        public Guid ParentGuid { get; set; }

        //proxy stuff
        public string ProxyType { get; set; }
        public string ProxyUrl { get; set; }
        public string ProxyPort { get; set; }
        public string ProxyDomain { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }

        //node specific
        public Guid Guid { get; set; }
    }
}
