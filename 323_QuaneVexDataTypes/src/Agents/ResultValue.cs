using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuaneVex.DataTypes.Agents {
    /// <summary>
    /// One detail row of a Result: its own state and named values.
    /// </summary>
    public class ResultValue {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public ResultValue() : this(ResultState.OK) { }

        public ResultValue(ResultState state) {
            State = state;
        }

        public ResultState State { get; set; }

        public Dictionary<string, object> Values => values;

        /// <summary>
        /// Rows under the same key add up to a list; any other later value replaces the earlier one.
        /// </summary>
        public ResultValue addValue(string key, object value) {
            if (value is ResultValue row) {
                addRow(values, key, row);
            } else {
                values[key] = value;
            }
            return this;
        }

        /// <summary>
        /// One flat object: "state" (as a number) beside the values; rows under a key as a list of such objects.
        /// </summary>
        public JObject toJson() {
            return toJson(values, new JObject { ["state"] = (int)State });
        }

        /// <summary>
        /// Adds the row to the list under the key; a plain value under the key is replaced by the list.
        /// Result keeps its rows the same way.
        /// </summary>
        internal static void addRow(Dictionary<string, object> values, string key, ResultValue row) {
            if (!(values.TryGetValue(key, out object rows) && rows is List<ResultValue> list)) {
                values[key] = list = new List<ResultValue>();
            }
            list.Add(row);
        }

        /// <summary>
        /// Writes the values into json: rows as a list of flat objects, anything else as it is.
        /// </summary>
        internal static JObject toJson(Dictionary<string, object> values, JObject json) {
            foreach (var entry in values) {
                json[entry.Key] = entry.Value is List<ResultValue> list ? new JArray(list.Select(v => v.toJson()))
                    : entry.Value == null ? JValue.CreateNull() : JToken.FromObject(entry.Value);
            }
            return json;
        }
    }
}
