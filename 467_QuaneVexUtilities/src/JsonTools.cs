using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Utilities {
    /// <summary>
    /// Reads typed fields from JSON objects; a missing, null or wrongly typed field gives the default.
    /// </summary>
    public static class JsonTools {
        public static string getString(JObject data, string key, string def = null) {
            JToken token = get(data, key);
            return token == null || token.Type == JTokenType.Object || token.Type == JTokenType.Array ? def : (string)token;
        }

        public static int getInt(JObject data, string key, int def = 0) {
            JToken token = get(data, key);
            return token != null && int.TryParse((string)token, out int value) ? value : def;
        }

        public static long getLong(JObject data, string key, long def = 0) {
            JToken token = get(data, key);
            return token != null && long.TryParse((string)token, out long value) ? value : def;
        }

        public static bool getBool(JObject data, string key, bool def = false) {
            JToken token = get(data, key);
            return token != null && bool.TryParse((string)token, out bool value) ? value : def;
        }

        public static JObject dictionaryToJson(Dictionary<string, object> data) {
            return data == null ? new JObject() : JObject.FromObject(data);
        }

        private static JToken get(JObject data, string key) {
            if (data == null || !data.TryGetValue(key, out JToken token) || token.Type == JTokenType.Null) {
                return null;
            }
            return token;
        }
    }
}
