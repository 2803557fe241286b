using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Solrovio.BSTOL
{
    /// <summary>
    /// JSON helpers. The region marked "old stuff" uses its own settings and never runs validation.
    /// </summary>
    public static class DataUtil
    {
        /// <summary>
        /// Shared default settings. Nulls and default values such as 0, false or empty enum are
        /// left out, so a reader must not depend on those fields being present.
        /// </summary>
        private static JsonSerializerSettings _defaultJsonSerializerSettings = new JsonSerializerSettings {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore
        };
    
        /// <summary>
        /// Serializes the given object to a json string.
        /// </summary>
        /// <typeparam name="T">the datatype of the obeject to serialize</typeparam>
        /// <param name="obj">The object to serialize</param>
        /// <param name="validateObject">
        /// If set to <c>true</c> <c>obj</c> will be validated compliant to the attributes set on its class.
        /// <see cref="Validator"/> 
        /// </param>
        /// <param name="jsonSerializerSettings">Will use <see cref="_defaultJsonSerializerSettings"/> if not defined</param>
        public static string Serialize<T>(T obj, bool validateObject, JsonSerializerSettings jsonSerializerSettings = null)
        {
            if (obj == null) {
                throw new ArgumentNullException("obj");
            }
            if (validateObject) {
                // This throws ValidationException on the first rule that is broken, before any
                // JSON is produced.
                Validator.ValidateObject(obj, new ValidationContext(obj));
            }
            var ret = JsonConvert.SerializeObject(obj, jsonSerializerSettings ?? _defaultJsonSerializerSettings);
            return ret;
        }

        /// <summary>
        /// Deserializes the given json string to an object of type <c>T</c>
        /// </summary>
        /// <typeparam name="T">The type to deserialize</typeparam>
        /// <param name="json">Json string to deserialize</param>
        /// <param name="validateObject">
        /// If set to <c>true</c> the deserialized object will be validated compliant to the attributes set on its class.
        /// <see cref="Validator"/>
        /// </param>
        /// <param name="jsonSerializerSettings">Will use <see cref="_defaultJsonSerializerSettings"/> if not defined</param>
        public static T Deserialize<T>(string json, bool validateObject, JsonSerializerSettings jsonSerializerSettings = null)
        {
            // An empty string is rejected as well as null, and both throw ArgumentNullException.
            if (string.IsNullOrEmpty(json)) {
                throw new ArgumentNullException("json");
            }

            // With DefaultValueHandling.Ignore, fields missing from the JSON keep the values the
            // constructor set.
            var obj = JsonConvert.DeserializeObject<T>(json, jsonSerializerSettings ?? _defaultJsonSerializerSettings);

            if (validateObject) {
                // If the JSON text is "null", obj is null here and the validation step throws.
                Validator.ValidateObject(obj, new ValidationContext(obj));
            }

            return obj;
        }

        /// <summary>
        /// Deserializes the given json file to an object of type <c>T</c>
        /// </summary>
        /// <param name="filePath">File path to the json file to deserialize</param>
        /// <param name="validateObject">
        /// If set to <c>true</c> the deserialized object will be validated compliant to the attributes set on its class.
        /// <see cref="Validator"/> 
        /// </param>
        /// <param name="jsonSerializerSettings">Will use <see cref="_defaultJsonSerializerSettings"/> if not defined</param>
        public static T DeserializeFromFile<T>(string filePath, bool validateObject, JsonSerializerSettings jsonSerializerSettings = null)
        {
            // Checking first gives a clearer message than the exception File.ReadAllText would
            // throw.
            if (!File.Exists(filePath)) {
                throw new FileNotFoundException("Deserialization failed. File '" + filePath + "' does not exist.");
            }

            var json =  File.ReadAllText(filePath);
            return Deserialize<T>(json, validateObject, jsonSerializerSettings);
        }
        #region "old stuff"
        /// <summary>
        /// This overload has no validation flag, so it resolves here rather than to the validating
        /// Serialize.
        /// </summary>
        public static MemoryStream Serialize<T>(T obj)
        {
            if (obj == null) {
                throw new ArgumentNullException("obj");
            }

            return new MemoryStream(SerializeToArray(obj));
        }

        public static byte[] SerializeToArray<T>(T obj)
        {
            return Encoding.UTF8.GetBytes(SerializeToString(obj));
        }

        public static string SerializeToString<T>(T obj)
        {
            if (obj == null) {
                throw new ArgumentNullException("obj");
            }

            // Unlike the default settings, nulls and default values are written out and the
            // culture is fixed to invariant.
            JsonSerializerSettings serializerSettings = new JsonSerializerSettings {
                Formatting = Formatting.Indented,
                Culture = CultureInfo.InvariantCulture
            };
            var data = JsonConvert.SerializeObject(obj, serializerSettings);
            return data;
        }

        public static T Deserialize<T>(MemoryStream stream)
        {
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }

            // Rewinding is only cosmetic, because ToArray copies the whole buffer whatever the
            // position is.
            stream.Seek(0, SeekOrigin.Begin);
            var data = Encoding.UTF8.GetString(stream.ToArray());
            // The caller's stream is closed here, so the caller cannot use it after this call.
            stream.Close();

            return Deserialize<T>(data);
        }

        public static T Deserialize<T>(byte[] data)
        {
            if (data == null) {
                throw new ArgumentNullException("data");
            }

            using (MemoryStream stream = new MemoryStream(data)) {
                return Deserialize<T>(stream);
            }
        }

        public static T Deserialize<T>(string data)
        {
            if (string.IsNullOrEmpty(data)) {
                throw new ArgumentNullException("data");
            }

            JsonSerializerSettings serializerSettings = new JsonSerializerSettings {
                Formatting = Formatting.Indented,
                Culture = CultureInfo.InvariantCulture
            };

            return JsonConvert.DeserializeObject<T>(data, serializerSettings);
        }

        /// <summary>
        /// Converts an integer to a string containing a 32bit hex value. e.g.: 5 to "0x00000005" or -5 to "0xFFFFFFFB"
        /// </summary>
        /// <param name="value"> value to convert</param>
        /// <returns>the converted hex string</returns>
        public static string IntToHexString(int value)
        {
            // Negative values come out in two's complement. For example, -5 gives "0xFFFFFFFB" and
            // 5 gives "0x5", with no zero padding.
            return "0x" + value.ToString("X", CultureInfo.InvariantCulture);
        }
        #endregion
    }
}
