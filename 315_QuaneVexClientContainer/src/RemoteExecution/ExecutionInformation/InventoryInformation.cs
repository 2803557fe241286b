using log4net;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace QuaneVex.Client.Container.RemoteExecution.ExecutionInformation
{
    /// <summary>
    /// Runs the inventory scanner into the data folder and returns the generated machine JSON as
    /// the result.
    /// </summary>
    public class InventoryInformation : QuaneVex.Interfaces.RemoteExecution.IExecutionInformation
    {
        private const string NAME_EXE = "pcscan_json.exe";
        private const string NAME_DEST = "inventory";

        private const string FORMAT_GENERATED_FILE = "{0}.json";

        private const string LICENSE_REGISTRY_KEY = @"SOFTWARE\QuaneVex\PcScan";
        private const string LICENSE_REGISTRY_VALUE = "license";
        private const int LICENSE_RETRY_COUNT = 10;
        private const int LICENSE_RETRY_WAIT_MS = 30000;
        /// <summary>
        /// Resolved once per instance, when the instance is created.
        /// </summary>
        private string path = PathTools.getServicePath("inventory");

        private string licenseRoute = "https://config.vendor.example/2/pcscan/licence-key?token=";

        private string destPath;
        private string destFile;

        private readonly static ILog log4 = LogManager.GetLogger(typeof(InventoryInformation));
        private ICredentialInterceptor credentialInterceptor;

        private QuaneVex.Interfaces.Result.IExecutionResult result;
        private DateTime startedAt;

        private bool useCache;
        /// <summary>
        /// NEVI mode stays off unless DisableNEVI is set to false, even when MACService is running.
        /// </summary>
        private bool disableNEVI = true;

        public InventoryInformation(ICredentialInterceptor credentialInterceptor) : this(credentialInterceptor, false) { }

        public InventoryInformation(ICredentialInterceptor credentialInterceptor, bool useCache)
        {
            this.credentialInterceptor = credentialInterceptor;
            // create dest path if needed
            var dataFolder = PathTools.getDataFolder();
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }

            this.destPath = System.IO.Path.Combine(PathTools.getDataFolder(), NAME_DEST);
            if (!Directory.Exists(this.destPath))
            {
                Directory.CreateDirectory(this.destPath);
            }

            // The file name carries the machine name, for example a machine named PC01 gives
            // inventory\PC01.json.
            this.destFile = System.IO.Path.Combine(this.destPath, this.DestinationFileName);
            this.useCache = useCache;
        }

        public int Timeout
        {
            get {
                // One hour (3,600,000 ms).
                return 3600000;
            }
        }

        /// <summary>
        /// The clock starts on the first read, not at construction, so the hour counts from the
        /// first poll.
        /// </summary>
        public bool Timedout
        {
            get {
                if (this.startedAt == default(DateTime))
                {
                    this.startedAt = DateTime.UtcNow;
                }
                DateTime now = DateTime.UtcNow;

                return this.startedAt.AddMilliseconds(this.Timeout) < now;
            }
        }

        public bool IsService
        {
            get
            {
                return false;
            }
        }

        public bool AdministratorRequired
        {
            get
            {
                return false;
            }
        }

        public bool ValidCredentialsRequired
        {
            get
            {
                return false;
            }
        }
        public string Path
        {
            get
            {
                return this.path;
            }
        }

        public string Name
        {
            get
            {
                return NAME_EXE;
            }
        }

        /// <summary>
        /// Reading Args can block for minutes, because LicenseKey may retry the backend 10 times
        /// with 30 s waits.
        /// </summary>
        public string Args
        {
            get
            {
                bool neviRunning = false;
                try
                {
                    ServiceControllerEx sc = new ServiceControllerEx("MACService");
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        neviRunning = true;
                    }
                }
                catch (Exception)
                {

                }

                if (neviRunning && !this.disableNEVI)
                {
                    return "\"" + this.destPath + "\" LICENCE_KEY=" + LicenseKey + " -nevi nevipath=\"" + path + "\"";
                }
                else
                {
                    // If no key is found anywhere, the scanner is still started with an empty
                    // LICENCE_KEY=.
                    return "\"" + this.destPath + "\" LICENCE_KEY=" + LicenseKey;
                }

            }

        }

        public bool UseCache
        {
            get
            {
                return this.useCache;
            }
        }

        public QuaneVex.Interfaces.Result.IExecutionResult Result
        {
            get
            {
                return this.result;
            }
            set
            {
                // First writer wins; later results, including failures, are ignored so that an
                // early error or timeout is not overwritten.
                if (this.result == null)
                {
                    this.result = value;
                }
            }
        }

        public bool HasResult
        {
            get
            {
                if (this.result != null)
                {
                    return true;
                }
                if (this.Timedout)
                {
                    // A timeout is recorded as the final result, and the setter then refuses
                    // anything the finished scan reports later.
                    this.result = new Result(false, "timeout");
                    return true;
                }
                return false;
            }
        }

        public bool ExecRequired
        {
            get
            {
                // With useCache the scanner is skipped, and initResult reads the JSON left by an
                // earlier run.
                return this.result == null && !this.useCache;
            }
        }

        public bool WaitForFinish
        {
            get
            {
                return true;
            }
        }
        public bool fullfillRequirements()
        {
            // no requirements
            return true;
        }

        public bool initResult()
        {
            string content;
            try
            {
                // A missing file, for example with useCache before any scan has run, gives
                // "unreadable".
                content = File.ReadAllText(this.destFile);
            }
            catch (Exception)
            {
                this.Result = new Result(false, "unreadable");
                return false;
            }

            try
            {
                JArray data = new JArray();
                // The file must hold a single JSON object; a top-level array fails here as
                // "unparsable".
                JObject o = JObject.Parse(content);
                data.Add(o);
                this.Result = new Result(true, string.Empty, data);
            }
            catch (Exception)
            {
                this.Result = new Result(false, "unparsable");
                return false;
            }
            return true;
        }

        public bool reset()
        {
            // no requirements
            return true;
        }

        public string DestinationPath
        {
            get
            {
                return this.destPath;
            }
        }

        public string DestinationFile
        {
            get
            {
                return this.destFile;
            }
        }

        public string DestinationFileName
        {
            get
            {
                return string.Format(FORMAT_GENERATED_FILE, Environment.MachineName);
            }
        }

        public bool DisableNEVI
        {
            get
            {
                return this.disableNEVI;
            }
            set
            {
                this.disableNEVI = value;
            }
        }

        /// <summary>
        /// Order: backend first, then registry, then backend retries. Worst case that is 10 ×
        /// 30,000 ms = 5 minutes of sleeping before an empty key comes back.
        /// </summary>
        public string LicenseKey
        {
            get
            {
                // Step 1: Try to get license key from backend
                var licenseKey = this.requestLicenseKeyFromBackend();
                if (!String.IsNullOrEmpty(licenseKey))
                {
                    // Caches a good backend key in the registry so that it can serve as the
                    // fallback when the backend fails later.
                    this.saveLicenseKeyToRegistry(licenseKey);
                    return licenseKey;
                }

                // Step 2: Fallback to registry
                log4.Warn("Failed to receive license key from backend (pcscan), trying registry instead");
                var registryKey = this.getLicenseKeyFromRegistry();
                if (!String.IsNullOrEmpty(registryKey))
                {
                    return registryKey;
                }

                // Step 3: Retry backend - registry already failed, license key may become available within the time span of 30000 ms * 10
                log4.Warn("No license key found in registry (pcscan), retrying backend call");
                for (int i = 1; i <= LICENSE_RETRY_COUNT; i++)
                {
                    Thread.Sleep(LICENSE_RETRY_WAIT_MS);
                    log4.WarnFormat("Retrying backend license key call (pcscan), attempt {0} of {1}", i, LICENSE_RETRY_COUNT);
                    
                    // Step 3.1: Check if license key has become available        
                    licenseKey = this.requestLicenseKeyFromBackend();
                    if (!String.IsNullOrEmpty(licenseKey))
                    {
                        this.saveLicenseKeyToRegistry(licenseKey);
                        return licenseKey;
                    }                   
                }

                log4.Error("Failed to receive license key from backend (pcscan) after all retries and no key present in registry");
                return string.Empty;
            }
        }

        private string requestLicenseKeyFromBackend()
        {
            try
            {
                log4.Info("Requesting license key from backend (pcscan) via credentialInterceptor");

                var response = JObject.FromObject(this.credentialInterceptor.getCredentials());
                var token = (string)response["token"];
                // Without a token no license request is made and an empty key comes back.
                if(string.IsNullOrEmpty(token))
                {
                    log4.Debug("No token found (pcscan), so skipped license call");
                    return string.Empty;
                }

                string getLicensKeyRequest = new QuaneVex.DataTypes.HttpRequest(this.licenseRoute + token).send(NetworkTools.SelectedProxy);
                if (!String.IsNullOrEmpty(getLicensKeyRequest))
                {
                    JObject response_ = JObject.Parse(getLicensKeyRequest);
                    if (response_.ContainsKey("licenceKey"))
                    {
                        // Accepts a non-string JSON value and turns it into text; a JSON null
                        // makes Value null and throws, which the catch below handles.
                        var key = ((JValue)response_["licenceKey"]).Value.ToString();
                        if (!String.IsNullOrEmpty(key))
                        {
                            log4.Info("Successfully received license key from backend (pcscan)");
                            return key;

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Failed to receive license key (pcscan)", ex);
            }

            return string.Empty;
        }

        private string getLicenseKeyFromRegistry()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LICENSE_REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        // A value that is present but not a string is turned into text with
                        // ToString.
                        return key.GetValue(LICENSE_REGISTRY_VALUE, string.Empty).ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Failed to read license key from registry (pcscan)", ex);
            }

            return string.Empty;
        }

        private void saveLicenseKeyToRegistry(string licenseKey)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LICENSE_REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        key.SetValue(LICENSE_REGISTRY_VALUE, licenseKey, RegistryValueKind.String);
                    }
                }
                log4.Info("Successfully saved license key to registry (pcscan)");
            }
            catch (Exception ex)
            {
                log4.Debug("Failed to save license key to registry (pcscan)", ex);
            }
        }
    }
}
