/*
 * Turns a UDP iperf3 JSON report into jitter and packet-loss figures, and provides the agent entry
 * point that runs the whole check. execute first asks no_arguments whether the required parameters
 * are set, and returns Unknown without testing when they are not. It then parses the parameters,
 * opens a SensorDB for this agent and passes everything to iPerfFuncs.getiPerfHealth. An exception
 * escaping this sequence turns the result Critical, and a "summary" value copying the final state
 * is added after it.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;

namespace QuaneVex.Agents.iPerfAgent
{
    /// <summary>
    /// Holds one UDP run; the parameterless constructor and public setters let JsonConvert rebuild
    /// it from the stored JSON.
    /// </summary>
    public class iPerfUdpData
    {
        private double jitter;
        private double paketLoss;

        public iPerfUdpData() { }

        public iPerfUdpData(string rawJSONiPerf)
        {
            var jsonString = rawJSONiPerf;
            var jsonData = Newtonsoft.Json.Linq.JObject.Parse(jsonString);

            //Check for an error first
            var errorVal = (Newtonsoft.Json.Linq.JValue)jsonData["error"];
            // A top-level "error" member means iperf3 reported a failure, so its text becomes the
            // exception instead of reading the end section.
            if (errorVal != null)
            {
                throw new System.Exception(errorVal.Value.ToString());
            }

            // Both values come from end.sum and are rounded to one decimal place, so a
            // lost_percent of 0.347 is kept as 0.3.
            var sum = (Newtonsoft.Json.Linq.JObject)jsonData["end"]["sum"];
            
            //Get the Paket Loss in Percent
            paketLoss = Math.Round(QuaneVex.Agents.Helpers.Windows.DoubleParser.parseDouble((((Newtonsoft.Json.Linq.JValue)sum["lost_percent"]).Value).ToString()), 1);
            //Get the Jitter in ms
            Jitter = Math.Round(QuaneVex.Agents.Helpers.Windows.DoubleParser.parseDouble((((Newtonsoft.Json.Linq.JValue)sum["jitter_ms"]).Value).ToString()), 1);
        }

        /// <summary>
        /// In percent
        /// </summary>
        public double PaketLoss
        {
            get { return paketLoss; }
            set { paketLoss = value; }
        }

        /// <summary>
        /// In ms
        /// </summary>
        public double Jitter
        {
            get { return jitter; }
            set { jitter = value; }
        }
    }

    [QuaneVex.DataTypes.Agents.Agent("iPerfAgent", "EC7438C1-9A29-408B-9A3D-DA64FCE6608B", true, Author = "Jane Doe", Version = "6.0.1.0", CreateDate = "15.01.2017", Category = "Operating System")]
    public class iPerfAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(iPerfAgent));

        /// <summary>
        /// The helper object lives as long as the agent, while its SensorDB handle is replaced on
        /// each execute call.
        /// </summary>
        private iPerfFuncs funcs = new iPerfFuncs();

        public override Result execute()
        {
            var result = new Result("main", 100, Guid);
            // Returning here skips the "summary" value that every other path adds.
            if (no_arguments()) { result.State = ResultState.Unknown; return result; }

            try
            {
                // A non-numeric port throws, and the catch below reports it as Critical.
                int port = int.Parse(Parameter["port"]);
                int maxPercVariance = 25;
                // TryParse writes 0 when it fails, so an unreadable maxPercDiff means a 0%
                // tolerance rather than the default 25.
                if (!isParameterEmpty("maxPercDiff")) { int.TryParse(Parameter["maxPercDiff"], out maxPercVariance); }

                bool isServer = false;
                string host = "127.0.0.1";
                if (!isParameterEmpty("isServer")) { Boolean.TryParse(Parameter["isServer"], out isServer); }
                // Servers test themselves over loopback, so only clients read host.
                if (!isServer) { host = Parameter["host"]; }

                //UDP
                bool useUdp = true;
                try
                {
                    // An unreadable useUdp also becomes false, because TryParse overwrites the
                    // default.
                    if (!isParameterEmpty("useUdp")) { Boolean.TryParse(Parameter["useUdp"], out useUdp); }
                }
                catch (Exception) { }

                //Load threshold
                double minThroughMbits = -1;
                try
                {
                    // -1 means no limit; an unreadable value leaves it at -1.
                    if (!isParameterEmpty("minThroughput")) { minThroughMbits = QuaneVex.Agents.Helpers.Windows.DoubleParser.parseDouble(Parameter["minThroughput"]); }
                }
                catch (Exception) { }
                double maxThroughMbits = -1;
                try
                {
                    if (!isParameterEmpty("maxThroughput")) { maxThroughMbits = QuaneVex.Agents.Helpers.Windows.DoubleParser.parseDouble(Parameter["maxThroughput"]); }
                }
                catch (Exception) { }

                // The store is keyed by class name and Guid, so stored baselines belong to this
                // agent instance.
                var db = new Helpers.Sensor.SensorDB(this.GetType().Name, Guid);

                result = funcs.getiPerfHealth(host, port, maxPercVariance, minThroughMbits, maxThroughMbits, isServer, useUdp, Guid, db, result);
            }
            catch (Exception ex)
            {
                log4.Debug("iPerfAgent, exec", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                result.Message = "An unknown error occured during the initialisation of our iPerf check!";
            }
            result.addValue("summary", new ResultValue(result.State));

            log4.Debug("IPERF JSON: "+result.ToString());
            return result;
        }

        /// <summary>
        /// A server needs port and maxPercDiff, while a client also needs host; isServer is read
        /// the same way as in execute.
        /// </summary>
        public bool no_arguments()
        {
            bool isServer = false;
            if (!isParameterEmpty("isServer")) { Boolean.TryParse(Parameter["isServer"], out isServer); }

            if (isServer)
            {
                return isParameterEmpty("port") || isParameterEmpty("maxPercDiff");
            }
            else
            {
                return (isParameterEmpty("host") || isParameterEmpty("port") || isParameterEmpty("maxPercDiff"));
            }
        }
    }

}
