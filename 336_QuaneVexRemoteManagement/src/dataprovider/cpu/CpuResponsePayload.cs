/*
 * Holds one CPU snapshot filled by CpuDataProvider and turns it into JSON or a short text summary.
 * Result starts as OK with no message. The two-argument constructor replaces it for error answers
 * and leaves all other fields at their defaults. ToJson begins with the wrapped Result object,
 * then appends the fixed processor facts, usage, per-core values and system counters under fixed
 * key names.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Text;

namespace QuaneVex.RemoteManagement.DataProvider.cpu
{
    class CpuResponsePayload : IResponsePayload
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
                           
        public string Name { get; set; }
        public ulong TotalUsage { get; set; }

        public int Processes { get; set; }
        public int Threads { get; set; }
        public int Handles { get; set; }

        public double BaseSpeed { get; set; }
        public int Sockets { get; set; }
        public int NumberOfCores { get; set; }
        public int LogicalCores { get; set; }

        public int L1Cache { get; set; }
        public int L2Cache { get; set; }
        public int L3Cache { get; set; }

        public double CurrentSpeed { get; set; }
        public long UpTimeInSec { get; set; }

        public bool Virtualization { get; set; }
        /// <summary>
        /// Keyed by counter instance name, with usage percent as the value.
        /// </summary>
        public Dictionary<string, ulong> Cores { get; } = new Dictionary<string, ulong>();
        public ResultPayload Result { get; } = new ResultPayload() { Type = ResultType.OK };

        public CpuResponsePayload()
        {
        }

        /// <summary>
        /// Used for error answers such as no_cpu; no measurement fields are set.
        /// </summary>
        public CpuResponsePayload(ResultType resultType, string resultMessage)
        {
            this.Result = new ResultPayload()
            {
                Type = resultType,
                Message = resultMessage
            };
        }
        /// <summary>
        /// Removing first makes a repeated name overwrite the old value instead of making
        /// Dictionary.Add throw.
        /// </summary>
        public void setCoreValue(string coreNumber, ulong usagePercent)
        {
            if (this.Cores.ContainsKey(coreNumber))
            {
                this.Cores.Remove(coreNumber);
            }
            this.Cores.Add(coreNumber, usagePercent);
        }

        public JObject ToJson()
        {
            // Starts from the serialized result wrapper so the result fields come first; the rest
            // is added key by key.
            JObject json = Newtonsoft.Json.Linq.JObject.FromObject(new ResultPayloadWrapper<ResultPayload>(this.Result));
            json.Add("Name", this.Name);
            json.Add("BaseSpeed", this.BaseSpeed);
            json.Add("Sockets", this.Sockets);
            json.Add("NumberOfCores", this.NumberOfCores);
            json.Add("LogicalCores", this.LogicalCores);
            json.Add("Virtualization", this.Virtualization);
            json.Add("L1Cache", this.L1Cache);
            // L2 and L3 keys are left out when 0, which is what the accessors return for missing
            // values. L1 is always written, even as 0.
            if (this.L2Cache != 0)
            {
                json.Add("L2Cache", this.L2Cache);
            }
            if (this.L3Cache != 0)
            {
                json.Add("L3Cache", this.L3Cache);
            }
            json.Add("TotalUsage", this.TotalUsage);
            JArray cores = new JArray();
            // Each core becomes its own object built from KeyValueWrapper, giving an array in the
            // dictionary's enumeration order.
            foreach (KeyValuePair<string, ulong> core in this.Cores)
            {
                cores.Add(Newtonsoft.Json.Linq.JObject.FromObject(new KeyValueWrapper<string, ulong>(core.Key, core.Value)));
            }
            json.Add("Cores", cores);
            json.Add("CurrentSpeed", this.CurrentSpeed);
            json.Add("Processes", this.Processes);
            json.Add("Threads", this.Threads);
            json.Add("Handles", this.Handles);
            // The JSON key is SystemUpTime, not the property name.
            json.Add("SystemUpTime", this.UpTimeInSec);
            log.Debug("CPU payload JSON: " + json.ToString());
            return json;
        }

        /// <summary>
        /// Only the result, total usage and per-core values are included; the fixed facts and
        /// system counters are not.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("CPU");
            builder.AppendFormat("Result: {0} - {1}; ", this.Result.Type, this.Result.Message);
            builder.AppendFormat("Total: {0}; ", this.TotalUsage);

            foreach (KeyValuePair<string, ulong> core in this.Cores)
            {
                builder.AppendFormat("{0}: {1}; ", core.Key, core.Value);
            }

            return builder.ToString();
        }
    }
}
