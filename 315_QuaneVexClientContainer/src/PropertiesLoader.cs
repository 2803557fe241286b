/*
 * Fills a ContainerProperties object from a PropertyReader, using built-in defaults for missing or
 * unparsable values. Later it lets a JSON config override some of those values by reflection. The
 * typed load helpers record in overwritableDefaults each key that fell back to its default, unless
 * told not to. Only those keys are ever taken from JSON, so load must run before any update
 * method. A failed read of the remote config file burns remoteSettingsFailedAtLeastOnce, and from
 * then on every update method returns FAILED.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Interfaces;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container
{
    public class PropertiesLoader : IPropertiesLoader<ContainerProperties>
    {
        // ReSharper disable once InconsistentNaming
        private static readonly ILog log4ga = LogManager.GetLogger(typeof(PropertiesLoader));

        /// <summary>
        /// These are the fallbacks loadMonitoring uses when the reader has no parsable value for
        /// the matching key.
        /// </summary>
        private const int DEFAULT_MONITORING_CHECK_INTERVAL = 300000;
        private const int DEFAULT_MONITORING_MEASURE_INTERVAL = 10000;
        private const int DEFAULT_MONITORING_ERROR_CYCLES = 3;
        private const int DEFAULT_MONITORING_MAX_CPU = 30;
        private const int DEFAULT_MONITORING_MAX_RAM = 30;

        protected PropertyReader reader;
        /// <summary>
        /// Holds keys, spelled as in the reader, whose value came from a default and may be
        /// replaced from JSON. The list has no duplicates and keeps the order in which keys first
        /// fell back.
        /// </summary>
        List<string> overwritableDefaults = new List<string>();
        /// <summary>
        /// An unreadable remote config file burns this fuse, after which the update methods return
        /// FAILED.
        /// </summary>
        private RunOnceFuse remoteSettingsFailedAtLeastOnce = new RunOnceFuse();

        public PropertiesLoader(PropertyReader pr)
        {
            this.reader = pr;
        }

        /// <summary>
        /// Reads the local settings into the given object and returns that same instance.
        /// </summary>
        public ContainerProperties load(ContainerProperties properties)
        {
            int x = 0;
            // A missing or non-numeric customer value leaves x at 0, since TryParse writes 0 on
            // failure.
            int.TryParse(this.reader.readProperty("customer"), out x);
            properties.CustomerNr = x;
            // Only the PortList set by loadPort is kept; its returned port is discarded.
            this.loadPort(properties);
            properties.Description = this.reader.readProperty("description");
            properties.SecretKey = this.reader.readProperty("secretKey");
            // Keys read straight from the reader never enter overwritableDefaults, so a JSON
            // config cannot change them.
            properties.ContainerId = this.reader.readProperty("guid");

            // The URL keys pass false, so they keep their defaults even when a JSON config names
            // them.
            properties.ServletUrl = this.loadString("servletUrl", "https://config.service.example/", false);

            properties.PushUrl = this.loadString("pushUrl", "https://push.service.example/", false);

            properties.QueueUrl = this.loadString("queueUrl", "https://queue.service.example/", false);
            properties.FakeUpnp = this.loadBool("fakeUpnp", false, false);

            // thumbprints of trustworthy executables separated by commas
            string thumbprintsStr = this.loadString("executableThumbprints", string.Empty, false);
            if (!string.IsNullOrEmpty(thumbprintsStr))
            {
                // Entries are split on commas only, without trimming: "a, b" yields "a" and " b".
                properties.ExecutableThumbprints = thumbprintsStr.Split(new char[]{ ',' });
            }
            else
            {
                // An empty setting yields an empty array, not null.
                properties.ExecutableThumbprints = new string[] { };
            }

            this.loadMonitoring(properties);
            // The system proxy is only logged here; load stores nothing from it.
            string proxyStr = OSTools.getSystemProxyUrl();
            if (!string.IsNullOrEmpty(proxyStr))
            {
                log4ga.WarnFormat("proxy from registry: {0}", proxyStr);
            }
            log4ga.Info("finished loading generic container properties");

            return properties;
        }

        /// <summary>
        /// A value with a dash is a range. "11000-11010" gives PortList 11000 to 11009 and a random
        /// port in that span, because both the loop and Random.Next exclude the upper end. The
        /// halves are sorted, so "11010-11000" behaves the same. Any other value is one port plus
        /// the next five, so "12000" gives 12000 to 12005. An empty or unparsable value falls back
        /// to 11000.
        /// </summary>
        private int loadPort(ContainerProperties properties)
        {
            string portString = this.loadString("port", string.Empty, true);
            int port = 0;
            if (portString.Contains("-"))
            {
                // Only the first two pieces count, so "1-2-3" uses 1 and 2. Equal halves such as
                // "5-5" give port 5 and an empty PortList.
                string[] ports = portString.Split(new char[] { '-' });
                int[] x = new int[2];

                // Each half falls back on its own, so "abc-12000" becomes the range 11000 to
                // 12000.
                if (!int.TryParse(ports[0], out x[0]))
                {
                    x[0] = 11000;
                }

                if (!int.TryParse(ports[1], out x[1]))
                {
                    x[1] = 11010;
                }

                Array.Sort(x);

                Random rnd = new Random();
                port = rnd.Next(x[0], x[1]);

                List<int> portList = new List<int>();
                for (int i = x[0]; i < x[1]; i++)
                {
                    portList.Add(i);
                }

                properties.PortList = portList;
            }
            else
            {
                if (!int.TryParse(portString, out port))
                {
                    port = 11000;
                }

                List<int> portList = new List<int>(new int[] { port });

                for (int i = 1; i <= 5; i++)
                {
                    portList.Add(port + i);
                }

                properties.PortList = portList;
            }

            return port;
        }

        /// <summary>
        /// Each value falls back to its DEFAULT_ constant and, being overwritable, can later come
        /// from JSON.
        /// </summary>
        protected void loadMonitoring(ContainerProperties properties)
        {
            properties.MonitoringCheckInterval = this.loadInt("monitoringCheckInterval", DEFAULT_MONITORING_CHECK_INTERVAL);
            properties.MonitoringMeasureInterval = this.loadInt("monitoringMeasureInterval", DEFAULT_MONITORING_MEASURE_INTERVAL);
            properties.MonitoringErrorCycles = this.loadInt("monitoringErrorCycles", DEFAULT_MONITORING_ERROR_CYCLES);
            properties.MonitoringMaxCpu = this.loadInt("monitoringMaxCpu", DEFAULT_MONITORING_MAX_CPU);
            properties.MonitoringMaxRam = this.loadInt("monitoringMaxRam", DEFAULT_MONITORING_MAX_RAM);
        }

        /// <summary>
        /// Builds a ProxyConfig from the proxy keys and also assigns the static
        /// NetworkTools.SelectedProxy from it.
        /// </summary>
        protected void loadProxy(ContainerProperties properties)
        {
            string proxyTypeString = this.reader.readProperty("proxyType");
            // A missing proxyType means HTTP. Any other value goes to Enum.Parse, which throws on
            // a name that is not a ProxyType member.
            ProxyType proxyType = (proxyTypeString == null) ? ProxyType.HTTP : (ProxyType)Enum.Parse(typeof(ProxyType), proxyTypeString);
            log4ga.DebugFormat("proxy tmp type: {0}", proxyTypeString);
            int proxyPort = 8080;
            string proxyUrl = this.reader.readProperty("proxyUrl");
            // TryParse sets proxyPort to 0 when it fails, so the default 8080 is set again in that
            // case.
            if (!int.TryParse(this.reader.readProperty("proxyPort"), out proxyPort))
            {
                proxyPort = 8080;
            }
            string proxyDomain = this.reader.readProperty("proxyDomain");
            string proxyUser = this.reader.readProperty("proxyUser");
            // The password goes into ProxyConfig but, unlike the other values, is not written to
            // the debug log.
            string proxyPw = this.reader.readProperty("proxyPassword");

            log4ga.DebugFormat("proxy url: {0}", proxyUrl);
            log4ga.DebugFormat("proxy port: {0}", proxyPort);
            log4ga.DebugFormat("proxy domain: {0}", proxyDomain);
            log4ga.DebugFormat("proxy user: {0}", proxyUser);

            if (proxyUrl != null && proxyUrl.Contains("http"))
            {
                proxyUrl = proxyUrl.Replace("http://", "");
                proxyUrl = proxyUrl.Replace("https://", "");
            }

            if (proxyUrl != null && proxyUrl.Contains(":"))
            {
                log4ga.Debug("------------------ parse proxy");
                string[] parts = proxyUrl.Split(new char[] { ':' });
                for (int i = 0; i < parts.Length; i++)
                {
                    log4ga.Debug(parts[i]);
                }

                // Host and port are the last two colon-separated pieces. A non-numeric last piece
                // leaves proxyPort at 0 after the logged error.
                proxyUrl = parts[parts.Length - 2];

                if (!int.TryParse(parts[parts.Length - 1], out proxyPort))
                {
                    log4ga.Error("can not parse proxy port");
                }

                log4ga.DebugFormat("new proxy url: {0}", proxyUrl);
                log4ga.DebugFormat("new proxy port: {0}", proxyPort);
            }

            properties.ProxyConfig = new ProxyConfig(proxyType, proxyUrl, proxyPort, proxyUser, proxyPw);
            properties.ProxyConfig.Domain = proxyDomain;
            NetworkTools.SelectedProxy = NetworkTools.getWebProxy(properties.ProxyConfig);
        }

        /// <summary>
        /// A null or empty value returns defaultValue and, when isOverwritableIfDefault is set,
        /// records the key for JSON overrides. A present value is returned exactly as read.
        /// </summary>
        protected string loadString(string key, string defaultValue, bool isOverwritableIfDefault = true)
        {
            string s = this.reader.readProperty(key);
            if (string.IsNullOrEmpty(s))
            {
                s = defaultValue;
                addToOverwritable(key, isOverwritableIfDefault);
            }

            return s;
        }

        /// <summary>
        /// A missing key fails TryParse like any non-numeric text, so both cases end at
        /// defaultValue. TryParse itself does not throw, so the catch handles exceptions from the
        /// reader.
        /// </summary>
        protected int loadInt(string key, int defaultValue, bool isOverwritableIfDefault = true)
        {
            int i = defaultValue;
            try
            {
                if (!int.TryParse(this.reader.readProperty(key), out i))
                {
                    i = defaultValue;
                    addToOverwritable(key, isOverwritableIfDefault);
                }
            }
            catch (Exception e)
            {
                log4ga.Error("error reading " + key, e);
                i = defaultValue;
                addToOverwritable(key, isOverwritableIfDefault);
            }

            return i;
        }

        /// <summary>
        /// Follows the same fallback rules as loadInt, for long values.
        /// </summary>
        protected long loadLong(string key, long defaultValue, bool isOverwritableIfDefault = true)
        {
            long retVal = defaultValue;
            try
            {
                if (!long.TryParse(this.reader.readProperty(key), out retVal))
                {
                    retVal = defaultValue;
                    addToOverwritable(key, isOverwritableIfDefault);
                }
            }
            catch (Exception e)
            {
                log4ga.Error("error reading " + key, e);
                retVal = defaultValue;
                addToOverwritable(key, isOverwritableIfDefault);
            }

            return retVal;
        }

        /// <summary>
        /// bool.TryParse accepts only true or false, ignoring case and surrounding white space.
        /// Anything else, such as "1" or "yes", yields defaultValue.
        /// </summary>
        protected bool loadBool(string key, bool defaultValue, bool isOverwritableIfDefault = true)
        {
            bool b = defaultValue;
            try
            {
                if (!bool.TryParse(reader.readProperty(key), out b))
                {
                    b = defaultValue;
                    addToOverwritable(key, isOverwritableIfDefault);
                }
            }
            catch (Exception e)
            {
                log4ga.Error("error reading " + key, e);
                b = defaultValue;
                addToOverwritable(key, isOverwritableIfDefault);
            }

            return b;
        }

        /// <summary>
        /// Adds a key only once, and the list order becomes the order in which updateFromJsonConfig
        /// applies the keys.
        /// </summary>
        private void addToOverwritable(string key, bool isOverwritableIfDefault)
        {
            if (isOverwritableIfDefault && !this.overwritableDefaults.Contains(key))
            {
                this.overwritableDefaults.Add(key);
            }
        }

        /// <summary>
        /// Reads the JSON file named by remoteConfFileName from the data folder and applies it. A
        /// missing file counts as an empty config. An unreadable file burns the fuse and returns
        /// FAILED. A file that is not a JSON object is deleted and reported as NO_CHANGES without
        /// burning the fuse.
        /// </summary>
        protected PropertyChangeState updateFromRemoteConfigFile(ContainerProperties properties, string remoteConfFileName)
        {

            if (remoteSettingsFailedAtLeastOnce.Burned)
            {
                return PropertyChangeState.FAILED;
            }

            JObject o = null;
            var remoteConfigFilePath = remoteConfFileName;

            remoteConfigFilePath = PathTools.getDataFolder(remoteConfigFilePath);

            if (!File.Exists(remoteConfigFilePath))
            {
                // An empty object matches no key, so updateFromJsonConfig returns NO_CHANGES
                // unless the fuse is already burned.
                o = new JObject();
            }
            else
            {
                string jsonCfgStr;
                try
                {
                    jsonCfgStr = File.ReadAllText(remoteConfigFilePath);
                }
                catch (Exception)
                {
                    log4ga.WarnFormat("{0} not readable, will skip remote config and use local config", remoteConfFileName);
                    this.remoteSettingsFailedAtLeastOnce.burn();
                    return PropertyChangeState.FAILED;
                }

                try
                {
                    o = (JObject)JObject.Parse(jsonCfgStr);
                }
                catch (Exception)
                {
                    log4ga.WarnFormat("{0} parsing failed, will remove remote config and use local config", remoteConfFileName);

                    try
                    {
                        // A failed delete is ignored, so the same unparsable file is met again on
                        // the next call.
                        File.Delete(remoteConfigFilePath);
                    }
                    catch (Exception)
                    {
                    }

                    return PropertyChangeState.NO_CHANGES;
                }
            }

            return this.updateFromJsonConfig(properties, o);
        }

        /// <summary>
        /// Tries every overwritable key present in jsonConfig, in list order. It returns CHANGES if
        /// any value changed and FAILED if any key failed, and FAILED wins: with key A changed and
        /// key B failing, the result is FAILED. An exception for one key, such as a value
        /// Convert.ChangeType cannot convert, marks FAILED and the loop moves on. JSON keys not in
        /// overwritableDefaults are ignored.
        /// </summary>
        protected PropertyChangeState updateFromJsonConfig(ContainerProperties properties, JObject jsonConfig)
        {
            if (this.remoteSettingsFailedAtLeastOnce.Burned)
            {
                return PropertyChangeState.FAILED;
            }

            PropertyChangeState result = PropertyChangeState.NO_CHANGES;
            foreach (string remoteProp in this.overwritableDefaults)
            {
                if (jsonConfig.ContainsKey(remoteProp))
                {
                    try
                    {
                        PropertyChangeState sr = this.SetPropertyByName(properties, remoteProp, jsonConfig[remoteProp]);
                        if (sr == PropertyChangeState.CHANGES)
                        {
                            if (result != PropertyChangeState.FAILED)
                            {
                                // do not change failed to changes
                                result = PropertyChangeState.CHANGES;
                            }
                        }
                        else if (sr == PropertyChangeState.FAILED)
                        {
                            log4ga.InfoFormat("can not set property {0} with value {1} from remote config", remoteProp, jsonConfig[remoteProp]);
                            result = PropertyChangeState.FAILED;
                        }
                    }
                    catch (Exception e)
                    {
                        log4ga.InfoFormat("can not set property {0} with value {1} from remote config. Error: {2}", remoteProp, jsonConfig[remoteProp], e.Message);
                        result = PropertyChangeState.FAILED;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes jsonConfig, indented, to the data folder before checking the fuse, so the file is
        /// saved even when a burned fuse then returns FAILED. A write error returns FAILED without
        /// burning the fuse. If any overwritable key present in the JSON differs from the current
        /// value, the whole config goes through updateFromJsonConfig; otherwise NO_CHANGES.
        /// </summary>
        public PropertyChangeState updateAndSaveFromJsonConfig(ContainerProperties properties, string saveToConfigFile, JObject jsonConfig)
        {
            try
            {
                File.WriteAllText(PathTools.getDataFolder(saveToConfigFile), jsonConfig.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception)
            {
                log4ga.WarnFormat("{0} not writable, will skip remote config and use local config", saveToConfigFile);
                return PropertyChangeState.FAILED;
            }

            if (this.remoteSettingsFailedAtLeastOnce.Burned)
            {
                return PropertyChangeState.FAILED;
            }

            foreach (string remoteProp in this.overwritableDefaults)
            {
                try
                {
                    // The JSON indexer yields null for an absent key, so that key is skipped. An
                    // exception while comparing is swallowed, so that key counts as unchanged. The
                    // first differing key hands over to updateFromJsonConfig, which reapplies
                    // every overwritable key, not just this one.
                    if (jsonConfig[remoteProp] != null && 
                        !this.IsPropertyByNameSame(properties, remoteProp, jsonConfig[remoteProp]))
                    {
                        log4ga.DebugFormat("values of local and json config of {0} are different. Will assign json config", remoteProp);
                        return updateFromJsonConfig(properties, jsonConfig);                        
                    }
                }
                catch (Exception)
                {                    
                }
            }

            return PropertyChangeState.NO_CHANGES;
        }

        /// <summary>
        /// Looks up a public instance property by name. Keys start lowercase, as in
        /// monitoringMaxCpu, while the property is MonitoringMaxCpu, so a second lookup capitalizes
        /// the first letter. A missing or read-only property, or an equal value, gives NO_CHANGES
        /// without a write. Otherwise the value is converted and set, returning CHANGES. Conversion
        /// errors propagate to the caller.
        /// </summary>
        private PropertyChangeState SetPropertyByName(object obj, string name, object value)
        {
            PropertyInfo p = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);

            if (null == p)
            {
                // try once with first character uppercase
                if (!name[0].Equals(Char.ToUpper(name[0])))
                {
                    // The recursion stops after one step, because the new name starts uppercase
                    // and the check above fails on the second call.
                    name = Char.ToUpper(name[0]) + name.Substring(1);
                    return this.SetPropertyByName(obj, name, value);
                }
            }

            if (null == p || !p.CanWrite)
            {
                return PropertyChangeState.NO_CHANGES;
            }

            // dont want to assign equal value
            if (!this.IsPropertyByNameSame(obj, name, value))
            {
                // Convert.ChangeType handles a JSON scalar such as the string "60" for an int
                // property. An object or array value throws InvalidCastException.
                p.SetValue(obj, Convert.ChangeType(value, p.PropertyType), null);
                return PropertyChangeState.CHANGES;
            }

            return PropertyChangeState.NO_CHANGES;
        }

        /// <summary>
        /// Returns true when the property is missing or write-only, so callers treat it as
        /// unchanged. Otherwise both sides are converted to the property type before Equals, so an
        /// int holding 300000 and a JSON string "300000" compare equal.
        /// </summary>
        private bool IsPropertyByNameSame(object obj, string name, object compareValue)
        {
            PropertyInfo p = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);

            if (null == p)
            {
                // try once with first character uppercase
                if (!name[0].Equals(Char.ToUpper(name[0])))
                {
                    name = Char.ToUpper(name[0]) + name.Substring(1);
                    return this.IsPropertyByNameSame(obj, name, compareValue);
                }
            }

            if (null == p || !p.CanRead)
            {
                return true;

            }

            // dont want to assign equal value
            return Convert.ChangeType(p.GetValue(obj), p.PropertyType).Equals(Convert.ChangeType(compareValue, p.PropertyType));
        }
    }
}
