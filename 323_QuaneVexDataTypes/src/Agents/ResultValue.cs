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
            if (!(value is ResultValue row)) {
                values[key] = value;
            } else if (values.TryGetValue(key, out object rows) && rows is List<ResultValue> list) {
                list.Add(row);
            } else {
                values[key] = new List<ResultValue> { row };
            }
            return this;
        }

        /// <summary>
        /// One flat object: "state" (as a number) beside the values; rows under a key as a list of such objects.
        /// </summary>
        public JObject toJson() {
            var json = new JObject { ["state"] = (int)State };
            foreach (var entry in values) {
                json[entry.Key] = entry.Value is List<ResultValue> list ? new JArray(list.Select(v => v.toJson()))
                    : entry.Value == null ? JValue.CreateNull() : JToken.FromObject(entry.Value);
            }
            return json;
        }
    }
}
