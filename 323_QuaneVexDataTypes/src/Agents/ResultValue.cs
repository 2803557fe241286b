using System.Collections.Generic;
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
        /// A later value under the same key replaces the earlier one.
        /// </summary>
        public ResultValue addValue(string key, object value) {
            values[key] = value;
            return this;
        }

        /// <summary>
        /// One flat object: "state" (as a number) beside the values.
        /// </summary>
        public JObject toJson() {
            var json = new JObject { ["state"] = (int)State };
            foreach (var entry in values) {
                json[entry.Key] = entry.Value == null ? JValue.CreateNull() : JToken.FromObject(entry.Value);
            }
            return json;
        }
    }
}
