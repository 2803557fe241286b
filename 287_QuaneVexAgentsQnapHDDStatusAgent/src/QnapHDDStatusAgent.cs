/*
 * Monitoring agent that turns its configured parameters into a call to the QNAP disk and volume
 * check, and adds a summary entry reflecting the final state. Missing required parameters end the
 * run with a configuration error before any network access. Optional parameters fall back to
 * defaults when they are empty or cannot be read. getRemoteData supplies the volume choices,
 * ending with the ALL and NONE keywords that the check recognises.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;

namespace QuaneVex.Agents.QnapHDDStatusAgent {

    [Agent("QnapHDDStatusAgent", "DB0269A3-0B8E-4964-9950-193AE7576036"
        , true
        , Author = "Jane Doe", Version = "1.0.0.367", CreateDate = "25.03.2011", Category = "Network"
        )]
    public class QnapHDDStatusAgent:GenericAgent {

        private static readonly ILog log4 = LogManager.GetLogger(typeof(QnapHDDStatusAgent));
        /// <summary>
        /// One helper instance serves every execute and getRemoteData call. Its report buffer is
        /// rebuilt on each check.
        /// </summary>
        private QnapHDDFuncs funcs = new QnapHDDFuncs();

        public override Result execute() {
            Result result = new Result("main", 100, Guid);

            // ip, freeSpaceHDD and freeSpaceVolume are required. Without them the result is
            // CONFIGURATIONERROR and no SNMP request is made.
            if (no_arguments()) {
                result.State = ResultState.CONFIGURATIONERROR;
                return result;
            }

            try {
                double minFreeSpaceHDD = 0.5;
                String minFreeSpaceVolume = "20";

                String selectedVolumes = string.Empty;
                Boolean ignoreSmart = false;
                String community = "public";

                // If freeSpaceHDD is not numeric, the default of 0.5 is kept.
                if (!double.TryParse(Parameter["freeSpaceHDD"], out minFreeSpaceHDD))
                    minFreeSpaceHDD = 0.5;
                // Passed on as raw text. Comma handling and the fallback to 20 happen inside
                // getQnapHDDInfo.
                minFreeSpaceVolume = Parameter["freeSpaceVolume"];

                // Each optional parameter has its own try block, so a failed lookup keeps only
                // that default. Unparsable booleans end up false through TryParse.
                try {
                    if (!isParameterEmpty("selectedVolumes"))
                        selectedVolumes = Parameter["selectedVolumes"];
                } catch (Exception) { }

                try {
                    if (!isParameterEmpty("ignoreSMART"))
                        Boolean.TryParse(Parameter["ignoreSMART"], out ignoreSmart);
                } catch (Exception) { }

                try {
                    if (!isParameterEmpty("community"))
                        community = Parameter["community"];
                } catch (Exception) { }

                Boolean normalAsError = false;
                try {
                    if (!isParameterEmpty("normalAsError"))
                        Boolean.TryParse(Parameter["normalAsError"], out normalAsError);
                } catch (Exception) { }
                

                String ip = Parameter["ip"];
                // The helper fills and returns the same Result instance, so its states and values
                // carry through to the summary below.
                result = funcs.getQnapHDDInfo(ip, community, selectedVolumes, minFreeSpaceHDD, minFreeSpaceVolume, ignoreSmart, normalAsError, result);

            } catch (Exception exp) {
                log4.Error("QNAP Health, init funcs", exp);
                result.State = ResultState.CRITICAL;
                result.Message = "Could not init Qnap hdd check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
            }

            // Added last, so the summary mirrors the final state after every check and any error
            // from the catch block.
            result.addValue("summary", new ResultValue(result.State));

            // The string form of the result is only written to the debug log.
            String JSON = result.ToString();
            log4.Debug("JSON: " + JSON);

            return result;
        }

        /// <summary>
        /// Builds the selection choices: each volume found on the device with its state, then ALL,
        /// then NONE. If the volume lookup throws, only NONE is offered. Without an ip, an error is
        /// returned and no choices are listed.
        /// </summary>
        public override RemoteData getRemoteData(String information) {
            RemoteData data = new RemoteData();
            try {
                String community = "public";
                try {
                    if (!isParameterEmpty("community"))
                        community = Parameter["community"];
                } catch (Exception) { }
                if (isParameterEmpty("ip")) {
                    data.setError("Please fill out the ip address first");
                } else {
                    try {
                        var snmpVols = funcs.getVolumesFromSNMP(Parameter["ip"], community);
                        foreach (var knownVolInfo in snmpVols) {
                            data.addValue(knownVolInfo.Key, knownVolInfo.Value);
                        }
                        data.addValue("ALL", "All volumes");
                    } catch (Exception exp) {
                        log4.Debug("No selection of volumes possible",exp);
                    }
                    data.addValue("NONE", "Deactivate volume check");
                }
            } catch (Exception exp) {
                log4.Error("Qnap remote data, slected vol", exp);
                data.setError("Error while reading volumes");
            }

            return data;
        }

        /// <summary>
        /// True when any of the three required parameters is empty, which makes execute stop with a
        /// configuration error.
        /// </summary>
        public Boolean no_arguments() {
            if (isParameterEmpty("freeSpaceHDD") || isParameterEmpty("ip") || isParameterEmpty("freeSpaceVolume")) {
                return true;
            }
            return false;
        }
    }
}
