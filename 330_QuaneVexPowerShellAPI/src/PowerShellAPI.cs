/*
 * Encrypts and decrypts strings with Windows DPAPI through ProtectedData, and builds the JSON
 * result a script prints. Optional entropy is obtained once per process, from a configured factory
 * or from a protected file. Encrypt and Decrypt both read that entropy and the current Scope, so
 * both must match between the two calls. An instance collects measurements, a message, a status,
 * an error line and extra data, and toJson prints them behind the start tag.
 * convertJSONToSimpleObject finds that tag in captured output and parses the JSON that follows it.
 */
using QuaneVex.PowerShell.API.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace QuaneVex.PowerShell.API
{
    public class PowerShellAPI
    {
        public static readonly string _DefaultFile =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "QuaneVex", "PowerShell", "entropy.bin");

        private static Func<byte[]> _entropySource = null;
        /// <summary>
        /// The factory runs once, on the first Encrypt or Decrypt, and its result, null included,
        /// is kept for the life of the process. A configured source wins over the default file, and
        /// with neither, no entropy is used.
        /// </summary>
        private static readonly Lazy<byte[]> _entropy = new Lazy<byte[]>(() =>
        {
            if (_entropySource != null) return _entropySource();
            if (File.Exists(_DefaultFile))
                return LoadBytesFromFile();
            return null;
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        public static DataProtectionScope Scope { get; set; } = DataProtectionScope.CurrentUser;

        /// <summary>
        /// Throws once the entropy has been computed, since a later factory would never be run.
        /// </summary>
        public static void ConfigureEntropySource(Func<byte[]> factory)
        {
            if (_entropy.IsValueCreated)
                throw new InvalidOperationException(
                    "ConfigureEntropySource must be called before the first Encrypt or Decrypt.");
            _entropySource = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public static string Encrypt(string plainText)
        {
            if (plainText == null) throw new ArgumentNullException(nameof(plainText));
            var plain = Encoding.UTF8.GetBytes(plainText);
            try
            {
                // The plaintext byte buffer is zeroed in finally whether or not Protect succeeds.
                return Convert.ToBase64String(ProtectedData.Protect(plain, _entropy.Value, Scope));
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        public static string Decrypt(string protectedBase64)
        {
            if (string.IsNullOrWhiteSpace(protectedBase64))
                throw new ArgumentException("Value must not be null or whitespace.", nameof(protectedBase64));

            var protectedData = Convert.FromBase64String(protectedBase64);
            // Unprotect fails unless the entropy and Scope match those used when the value was
            // encrypted.
            var plain = ProtectedData.Unprotect(protectedData, _entropy.Value, Scope);
            try
            {
                return Encoding.UTF8.GetString(plain);
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        private static byte[] LoadBytesFromFile(string filePath = null, DataProtectionScope? scope = null)
        {
            var path = string.IsNullOrWhiteSpace(filePath) ? _DefaultFile : filePath;
            if (!File.Exists(path))
                throw new FileNotFoundException("Entropy file not found.", path);

            // The file holds base64 of bytes protected with no entropy. Trim drops surrounding
            // whitespace such as a trailing newline before decoding.
            var protectedBase64 = File.ReadAllText(path).Trim();
            var protectedBytes = Convert.FromBase64String(protectedBase64);
            return ProtectedData.Unprotect(protectedBytes, null, scope ?? Scope);
        }

        private JObject output;
        private PowerShellStatus scriptStatus;
        private Dictionary<string, double> mValues = new Dictionary<string, double>();
        /// <summary>
        /// These defaults mirror SimplePSObject: an error line of -1, an empty message and empty
        /// extra data.
        /// </summary>
        private double errorValue = -1;
        private string scriptMessage = "";
        private JObject extraData = new JObject();

        public PowerShellAPI()
        {
            try
            {
                output = new JObject();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void setMeasurementValue(string name, double value)
        {
            // Only the first value for a name is kept: setting x to 1 and then to 2 leaves 1.
            if (!mValues.ContainsKey(name))
            {
                mValues.Add(name, value);
            }
        }

        public void setMessage(string msg)
        {
            scriptMessage = msg;
        }

        public void setStatus(PowerShellStatus status)
        {
            this.scriptStatus = status;
        }

        public void setChartErrorLine(double errorLineValue)
        {
            errorValue = errorLineValue;
        }

        public void setData(string key, JToken obj)
        {
            // JObject.Add appends, so calling setData twice with the same key writes that key
            // twice.
            extraData.Add(key, obj);
        }

        public string toJson()
        {
            var psObj = new SimplePSObject
            {
                errorValue = errorValue,
                message = scriptMessage,
                mValues = mValues,
                scriptStatus = scriptStatus,
                extraData = extraData
            };

            var output = JsonConvert.SerializeObject(psObj);
            // The tag is prepended so the reader can find the JSON among any other text the script
            // prints.
            output = PowerShellJsonObject.JSON_PARSE_START_TAG + output;
            return output;
        }

        public static SimplePSObject convertJSONToSimpleObject(string output)
        {
            var simpleObj = new SimplePSObject();

            if (!output.Contains(PowerShellJsonObject.JSON_PARSE_START_TAG))
            {
                // Without the tag, the whole output is treated as error text and becomes the
                // message, with the status left at OK.
                simpleObj.message = "Script execution has failed. Error Message from the power shell: " + output;
            }
            else
            {
                // Cutting at the last tag means only the final result counts when a script prints
                // several. Then the text before the first brace and after the last brace is
                // removed, so "TAG {...}\r\n" becomes "{...}".
                output = output.Remove(0, output.LastIndexOf(PowerShellJsonObject.JSON_PARSE_START_TAG)).Trim();
                output = output.Remove(0, output.IndexOf("{")).Trim();
                try
                {
                    output = output.Remove(output.LastIndexOf("}") + 1).Trim();
                }
                catch (Exception) { }
                simpleObj = (SimplePSObject)JsonConvert.DeserializeObject(output, typeof(SimplePSObject));
            }

            return simpleObj;
        }
    }
}
