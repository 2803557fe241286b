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
    public partial class Result {
        /// <summary>
        /// Per key either the list of detail rows added under it, or one plain value.
        /// </summary>
        private readonly Dictionary<string, object> data = new Dictionary<string, object>();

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

        /// <summary>
        /// Rows under the same key add up to a list; a plain value under a key of rows replaces them.
        /// </summary>
        public void addValue(string key, ResultValue value) {
            ResultValue.addRow(data, key, value);
        }

        public void addValue(string key, object value) {
            data[key] = value;
        }

        public void Clear() {
            data.Clear();
        }

        /// <summary>
        /// {key, version, agentId, state, message, data: {key: [row, ...] or value}}; states go
        /// out as numbers.
        /// </summary>
        public virtual JObject toJson() {
            var rows = ResultValue.toJson(data, new JObject());
            return new JObject {
                ["key"] = Key,
                ["version"] = Version,
                ["agentId"] = AgentId,
                ["state"] = (int)State,
                ["message"] = Message,
                ["data"] = rows
            };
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
                foreach (var entry in data.Where(e => e.Value is List<ResultValue>).OrderBy(e => e.Key)) {
                    foreach (ResultValue row in (List<ResultValue>)entry.Value) {
                        text.Append('|').Append(entry.Key).Append('=').Append((int)row.State);
                    }
                }
            }
            using (var md5 = MD5.Create()) {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
