using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaneVex.DataTypes.Agents {
    /// <summary>
    /// What one run of an agent's execute() reports: a main state and message, detail rows and
    /// chart values. The container sends ToString() as the rsm data and getStateHash() with it.
    /// </summary>
    public class Result {
        private readonly Dictionary<string, ResultValue> values = new Dictionary<string, ResultValue>();

        public Result(string key, int version, string agentId) {
            Key = key;
            Version = version;
            AgentId = agentId;
            State = ResultState.OK;
            Message = string.Empty;
        }

        public Result(string key, ResultState state, string agentId) : this(key, 0, agentId) {
            State = state;
        }

        public string Key { get; }
        public int Version { get; }
        public string AgentId { get; set; }
        public ResultState State { get; set; }
        public string Message { get; set; }
        public MeasurementValues MeasurementValues { get; set; }
        /// <summary>
        /// When set, only the main state counts for the state hash, not the detail rows.
        /// </summary>
        public bool OnlyMainStateRelevant { get; set; }
        public Dictionary<string, string> ActionData { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, ResultValue> Values => values;

        public void addValue(string key, ResultValue value) {
            values[key] = value;
        }

        public void addValue(string key, object value) {
            addValue(key, new ResultValue(State).addValue("value", value));
        }

        public void Clear() {
            values.Clear();
        }

        public virtual JObject toJson() {
            var json = new JObject {
                ["key"] = Key,
                ["version"] = Version,
                ["agentId"] = AgentId,
                ["state"] = (int)State,
                ["message"] = Message
            };
            var rows = new JObject();
            foreach (var entry in values) {
                rows[entry.Key] = entry.Value.toJson();
            }
            json["values"] = rows;
            return json;
        }

        public override string ToString() {
            return toJson().ToString(Formatting.None);
        }

        /// <summary>
        /// MD5 over the main state and, unless only the main state is relevant, every row's key
        /// and state: it changes exactly when a state changes.
        /// </summary>
        public string getStateHash() {
            var text = new StringBuilder(((int)State).ToString());
            if (!OnlyMainStateRelevant) {
                foreach (var entry in values.OrderBy(e => e.Key)) {
                    text.Append('|').Append(entry.Key).Append('=').Append((int)entry.Value.State);
                }
            }
            using (var md5 = MD5.Create()) {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
