/*
 * Writes and reads a small JSON tree that carries a script result. Each JToken subclass renders
 * itself through ToJsonString, and JObject and JArray recurse into their children, printing null
 * for any missing child. JsonConvert turns a SimplePSObject into such a tree and back.
 * Serialization builds a JObject with fixed keys. Deserialization runs the private
 * recursive-descent JsonParser over the text and copies back only the keys and value kinds it
 * recognizes. Every parsed number becomes a double, which is what the read-back checks expect.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace QuaneVex.PowerShell.API.Json
{
    /// <summary>
    /// Kept in its own sub-namespace so that code importing QuaneVex.PowerShell.API together with
    /// Newtonsoft.Json.Linq sees only Newtonsoft's JObject/JToken/JArray/JsonConvert.
    /// Minimal JSON model covering only what the script result needs to write and read back.
    /// </summary>
    public abstract class JToken
    {
        public abstract string ToJsonString();

        /// <summary>
        /// These conversions let a plain string, double or bool be passed wherever a JToken is
        /// expected, for example JArray.Add("x") or setData("k", true).
        /// </summary>
        public static implicit operator JToken(string value) => new JValue(value);
        public static implicit operator JToken(double value) => new JValue(value);
        public static implicit operator JToken(bool value) => new JValue(value);

        public override string ToString() => ToJsonString();
    }

    public class JValue : JToken
    {
        private readonly object _value;
        public object Value => _value;

        public JValue(string value) { _value = value; }
        public JValue(double value) { _value = value; }
        public JValue(bool value) { _value = value; }
        /// <summary>
        /// The parser calls this with a null cast to object to represent the JSON literal null.
        /// </summary>
        public JValue(object value) { _value = value; }

        public override string ToJsonString()
        {
            if (_value == null) return "null";
            if (_value is bool b) return b ? "true" : "false";
            // Invariant culture keeps the decimal point a '.', so 1.5 is written "1.5" even under
            // a culture that uses ','.
            // NaN and infinities have no JSON form and are written as null.
            if (_value is double d) return double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString(CultureInfo.InvariantCulture);
            if (_value is string s) return "\"" + EscapeString(s) + "\"";
            // Values of any other type fall back to their own ToString output, written without
            // quotes.
            return _value.ToString();
        }

        private static string EscapeString(string s)
        {
            // Backslash is replaced first so the backslashes added for quotes and control
            // characters are not doubled again. Only these five characters are escaped; any other
            // character is written unchanged.
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r")
                    .Replace("\t", "\\t");
        }
    }

    public class JObject : JToken
    {
        /// <summary>
        /// A list rather than a dictionary keeps properties in insertion order and allows duplicate
        /// keys, and every duplicate is written out.
        /// </summary>
        private readonly List<KeyValuePair<string, JToken>> _props = new List<KeyValuePair<string, JToken>>();

        public void Add(string key, JToken value) => _props.Add(new KeyValuePair<string, JToken>(key, value));
        public void Add(string key, string value) => Add(key, (JToken)new JValue(value));
        public void Add(string key, double value) => Add(key, (JToken)new JValue(value));

        public JToken this[string key]
        {
            get
            {
                // A linear search returns the first property with the key, or null when none
                // matches, so a later duplicate is never reached through the indexer.
                foreach (var kv in _props)
                    if (kv.Key == key) return kv.Value;
                return null;
            }
        }
        public IEnumerable<KeyValuePair<string, JToken>> Properties => _props;

        public override string ToJsonString()
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in _props)
            {
                // The first flag puts commas only between entries, giving {"a":1,"b":2} with no
                // trailing comma.
                if (!first) sb.Append(",");
                sb.Append("\"").Append(EscapeKey(kv.Key)).Append("\":");
                // A null value stored under a key prints as the JSON literal null.
                sb.Append(kv.Value != null ? kv.Value.ToJsonString() : "null");
                first = false;
            }
            sb.Append("}");
            return sb.ToString();
        }

        private static string EscapeKey(string s)
        {
            // Keys escape only backslash and quote, so a newline inside a key is written raw.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }

    public class JArray : JToken
    {
        private readonly List<JToken> _items = new List<JToken>();

        public void Add(JToken item) => _items.Add(item);
        public IEnumerable<JToken> Items => _items;

        public override string ToJsonString()
        {
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (var item in _items)
            {
                if (!first) sb.Append(",");
                sb.Append(item != null ? item.ToJsonString() : "null");
                first = false;
            }
            sb.Append("]");
            return sb.ToString();
        }
    }

    public static class JsonConvert
    {
        public static string SerializeObject(object obj)
        {
            // Only SimplePSObject is handled; any other input throws NotSupportedException.
            if (obj is SimplePSObject psObj)
                return SerializeSimplePSObject(psObj);
            throw new System.NotSupportedException("JsonConvert only supports SimplePSObject.");
        }

        public static object DeserializeObject(string json, System.Type type)
        {
            if (type == typeof(SimplePSObject))
                return DeserializeSimplePSObject(json);
            throw new System.NotSupportedException("JsonConvert only supports SimplePSObject.");
        }

        private static string SerializeSimplePSObject(SimplePSObject psObj)
        {
            var root = new JObject();

            var mValues = new JObject();
            // Each measurement goes through Add(string, double), so it is written as a JSON
            // number.
            foreach (var kv in psObj.mValues)
                mValues.Add(kv.Key, kv.Value);

            root.Add("mValues", mValues);
            root.Add("errorValue", psObj.errorValue);
            // The status is stored by enum name, e.g. WARNING rather than 1, and is read back with
            // Enum.Parse.
            root.Add("scriptStatus", psObj.scriptStatus.ToString());
            // A null message and null extraData are written as an empty string and an empty
            // object, so the output always has all five keys.
            root.Add("message", psObj.message ?? "");
            root.Add("extraData", psObj.extraData ?? new JObject());

            return root.ToJsonString();
        }

        private static SimplePSObject DeserializeSimplePSObject(string json)
        {
            var psObj = new SimplePSObject();
            // Null, empty or whitespace-only input, or input whose root is not an object, yields a
            // SimplePSObject with its default field values.
            var root = new JsonParser(json).Parse() as JObject;
            if (root == null) return psObj;

            // Unknown keys are ignored. A key that appears twice is applied twice, so for the
            // single-value fields the last occurrence wins.
            foreach (var kv in root.Properties)
            {
                switch (kv.Key)
                {
                    case "mValues":
                        if (kv.Value is JObject mvObj)
                        {
                            foreach (var entry in mvObj.Properties)
                            {
                                // Entries whose value is not a number, such as strings or null,
                                // are dropped.
                                if (entry.Value is JValue jvEntry && jvEntry.Value is double d)
                                    psObj.mValues[entry.Key] = d;
                            }
                        }
                        break;
                    case "errorValue":
                        // A non-numeric errorValue leaves the default of -1.
                        if (kv.Value is JValue ev && ev.Value is double edv)
                            psObj.errorValue = edv;
                        break;
                    case "scriptStatus":
                        if (kv.Value is JValue sv && sv.Value != null)
                        {
                            // Enum.Parse here is case-sensitive and also accepts numeric text such
                            // as "2". An unknown name throws, and the catch leaves the status at
                            // its default, OK.
                            try { psObj.scriptStatus = (PowerShellStatus)System.Enum.Parse(typeof(PowerShellStatus), sv.Value.ToString()); }
                            catch { }
                        }
                        break;
                    case "message":
                        if (kv.Value is JValue msgVal)
                            psObj.message = msgVal.Value != null ? msgVal.Value.ToString() : "";
                        break;
                    case "extraData":
                        // Non-object extraData, such as an array, is ignored and the empty default
                        // stays.
                        if (kv.Value is JObject eObj)
                            psObj.extraData = eObj;
                        break;
                }
            }

            return psObj;
        }

        private class JsonParser
        {
            private readonly string _json;
            /// <summary>
            /// _pos is the cursor shared by every parse method. Each method consumes its token and
            /// leaves _pos just after it.
            /// </summary>
            private int _pos;

            public JsonParser(string json)
            {
                _json = json ?? "";
                _pos = 0;
            }

            public JToken Parse()
            {
                SkipWhitespace();
                // Returns null for empty input, which DeserializeSimplePSObject treats as no
                // result.
                if (_pos >= _json.Length) return null;
                return ParseValue();
            }

            private JToken ParseValue()
            {
                // The first character picks the token type, and anything not matched is handed to
                // ParseNumber.
                char c = _json[_pos];
                if (c == '{') return ParseObject();
                if (c == '[') return ParseArray();
                if (c == '"') return new JValue(ParseString());
                // Literals are recognized by their first letter only, and the cursor jumps their
                // length: four for true and null, five for false.
                if (c == 't') { _pos += 4; return new JValue(true); }
                if (c == 'f') { _pos += 5; return new JValue(false); }
                if (c == 'n') { _pos += 4; return new JValue((object)null); }
                return new JValue(ParseNumber());
            }

            private JObject ParseObject()
            {
                _pos++; // skip '{'
                var obj = new JObject();
                SkipWhitespace();
                // An empty object {} returns at once, before the loop that expects a key.
                if (_pos < _json.Length && _json[_pos] == '}') { _pos++; return obj; }
                while (_pos < _json.Length)
                {
                    SkipWhitespace();
                    // A key must start with a quote; any other character ends the object.
                    if (_json[_pos] != '"') break;
                    string key = ParseString();
                    SkipWhitespace();
                    // The colon is skipped if present but is not required.
                    if (_pos < _json.Length && _json[_pos] == ':') _pos++;
                    SkipWhitespace();
                    var value = ParseValue();
                    obj.Add(key, value);
                    SkipWhitespace();
                    // After a value, a comma moves on to the next property. Any other character
                    // ends the loop, and the closing brace is consumed if it is there.
                    if (_pos < _json.Length && _json[_pos] == ',') { _pos++; continue; }
                    break;
                }
                if (_pos < _json.Length && _json[_pos] == '}') _pos++;
                return obj;
            }

            private JArray ParseArray()
            {
                _pos++; // skip '['
                var arr = new JArray();
                SkipWhitespace();
                // An empty array [] returns at once. Otherwise values are read until no comma
                // follows, and then the closing bracket is consumed if present.
                if (_pos < _json.Length && _json[_pos] == ']') { _pos++; return arr; }
                while (_pos < _json.Length)
                {
                    SkipWhitespace();
                    var value = ParseValue();
                    arr.Add(value);
                    SkipWhitespace();
                    if (_pos < _json.Length && _json[_pos] == ',') { _pos++; continue; }
                    break;
                }
                if (_pos < _json.Length && _json[_pos] == ']') _pos++;
                return arr;
            }

            private string ParseString()
            {
                _pos++; // skip opening quote
                var sb = new StringBuilder();
                // Reading stops at the first unescaped quote or at the end of input, so an
                // unterminated string returns whatever was read.
                while (_pos < _json.Length)
                {
                    char c = _json[_pos++];
                    if (c == '"') break;
                    if (c == '\\' && _pos < _json.Length)
                    {
                        char esc = _json[_pos++];
                        switch (esc)
                        {
                            case '"': sb.Append('"'); break;
                            case '\\': sb.Append('\\'); break;
                            case '/': sb.Append('/'); break;
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case 'u':
                                if (_pos + 4 <= _json.Length)
                                {
                                    string hex = _json.Substring(_pos, 4);
                                    sb.Append((char)System.Convert.ToInt32(hex, 16));
                                    _pos += 4;
                                }
                                break;
                            // An unknown escape keeps the character after the backslash.
                            default: sb.Append(esc); break;
                        }
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }

            private double ParseNumber()
            {
                int start = _pos;
                // The loop takes every character that can appear in a number, so "-1.5e+3" is read
                // whole and parsed as -1500. If no such character is present, the empty text makes
                // double.Parse throw FormatException.
                if (_pos < _json.Length && _json[_pos] == '-') _pos++;
                while (_pos < _json.Length && IsNumberChar(_json[_pos])) _pos++;
                string numStr = _json.Substring(start, _pos - start);
                return double.Parse(numStr, CultureInfo.InvariantCulture);
            }

            private static bool IsNumberChar(char c)
            {
                return char.IsDigit(c) || c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-';
            }

            private void SkipWhitespace()
            {
                while (_pos < _json.Length && char.IsWhiteSpace(_json[_pos]))
                    _pos++;
            }
        }
    }
}
