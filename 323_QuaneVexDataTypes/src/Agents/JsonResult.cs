using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Enums;
using System.Collections.Concurrent;

namespace QuaneVex.DataTypes.Agents {
    /// <summary>
    /// Result whose JSON is whatever object was last passed to setRsmData.
    /// </summary>
    public class JsonResult : Result {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Result));
        private JObject data;

        public JsonResult(string key, int version, string agentId)
            : base(key, version, agentId) {
        }

        public void setRsmData (JObject rsmData) {
            this.data = rsmData;
        }

        public override string ToString () {
            return toJson().ToString(Formatting.None);
        }

        /// <summary>
        /// Returns the stored object itself, so changes made by the caller also change this result;
        /// without one (e.g. a skipped run) the plain Result JSON with its state.
        /// </summary>
        public override JObject toJson () {
            return this.data ?? base.toJson();
        }
    }
}
