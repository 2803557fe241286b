using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.MAV.Sophos
{
    /// <summary>
    /// Null-tolerant readers for the Sophos Central JSON the model classes parse: a missing or
    /// null field gives the default instead of throwing, so one odd item does not lose a page.
    /// </summary>
    internal static class SophosJson
    {
        internal static JToken path(JToken obj, string path)
        {
            JToken cur = obj;
            foreach (var part in path.Split('.'))
            {
                if (cur == null || cur.Type != JTokenType.Object) return null;
                cur = cur[part];
            }
            return cur == null || cur.Type == JTokenType.Null ? null : cur;
        }

        internal static string str(JToken obj, string path, string def = "")
        {
            var t = SophosJson.path(obj, path);
            if (t == null) return def;
            if (t.Type == JTokenType.Date) return ((DateTime)t).ToString("o", CultureInfo.InvariantCulture);
            return t.ToString();
        }

        internal static int integer(JToken obj, string path, int def = 0)
        {
            var t = SophosJson.path(obj, path);
            if (t == null) return def;
            return int.TryParse(t.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : def;
        }

        internal static double number(JToken obj, string path, double def = 0)
        {
            var t = SophosJson.path(obj, path);
            if (t == null) return def;
            return double.TryParse(t.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : def;
        }

        internal static bool boolean(JToken obj, string path, bool def = false)
        {
            var t = SophosJson.path(obj, path);
            if (t == null) return def;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            return bool.TryParse(t.ToString(), out bool v) ? v : def;
        }

        /// <summary>
        /// Sophos times are ISO 8601 UTC ("2020-05-08T13:35:06.094Z"); they are returned as local
        /// time, since the agents compare them with DateTime.Now. MinValue when missing.
        /// </summary>
        internal static DateTime time(JToken obj, string path)
        {
            var t = SophosJson.path(obj, path);
            if (t == null) return DateTime.MinValue;
            if (t.Type == JTokenType.Date)
            {
                var d = (DateTime)t;
                return d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;
            }
            var s = t.ToString();
            // SIEM gives "+0000" without a colon, which the round-trip parser does not take.
            if (s.Length > 5 && (s[s.Length - 5] == '+' || s[s.Length - 5] == '-') && s.IndexOf(':', s.Length - 5) < 0)
                s = s.Substring(0, s.Length - 2) + ":" + s.Substring(s.Length - 2);
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime v)
                ? DateTime.SpecifyKind(v, DateTimeKind.Utc).ToLocalTime()
                : DateTime.MinValue;
        }
    }
}
