/*
 * Runs a DNS record check as an agent. execute reads host, record type, expected result and an
 * optional custom DNS server from Parameter, then hands them to
 * MXToolboxFuncs.getMXToolboxInformation, which fills in the Result it is given. getRemoteData
 * lists the distinct names the host currently resolves to, through resolveRecordFromHost. Both
 * paths turn a thrown exception into an error state or message rather than letting it escape.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.MXToolboxAgent
{

    [QuaneVex.DataTypes.Agents.Agent("MXToolboxAgent", "1EC39F5B-2BCD-4BE5-BDCB-DE660C20A8F8", true, Author = "Alex Miller", Version = "1.0.417.0", CreateDate = "08.09.2016", Category = "Operating System")]
    public class MXToolboxAgent : GenericAgent
    {
        ///<summary>
        /// LOG4NET
        ///</summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MXToolboxAgent));
        private MXToolboxFuncs funcs = new MXToolboxFuncs();

        public override Result execute()
        {
            Result _result = new Result("main", 100, Guid);
            /*
            * Check if list is empty -> RETURN when check failed
            */
            if (no_arguments())
            {
                // A missing required parameter ends here with IterableUnknown and, unlike the
                // other paths, without the summary value added below.
                _result.State = ResultState.IterableUnknown;
                return _result;
            }
            try
            {
                string host = Parameter["host"];
                string recordType = Parameter["recordType"];
                string expectedResult = Parameter["expectedResult"];
                string customInternalDNS = string.Empty;

                /* Has to be in a seperate try-catch so parametereditor gets the message*/
                try
                {
                    // The custom DNS server is optional: if reading it throws, it stays empty and
                    // the helper uses the default resolver.
                    customInternalDNS = Parameter["customInternalDNS"];
                }
                catch (Exception) { }

                // The helper changes and returns the same Result; its lookup only runs while the
                // state is still Success.
                _result = funcs.getMXToolboxInformation(host, recordType, expectedResult, customInternalDNS, _result);
            }
            catch (Exception e)
            {
                log4.Debug("MXToolbox , init", e);
                _result.Message = "An unknown error occured during the initialisation of our MX Lookup check";
                _result.addValue("unknownInitErr", (new ResultValue(ResultState.IterableError)));
                _result.State = ResultState.IterableError;
            }
            // The summary mirrors the final state, whether the helper or the catch above set it.
            _result.addValue("summary", new ResultValue(_result.State));
            return _result;
        }

        /// <summary>
        /// Only host and record type are needed; each distinct resolved name becomes one entry with
        /// the name as both key and value.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData ret = new RemoteData();

            try
            {

                if (no_arguments_list())
                {
                    ret.setError("Please fill out host and record type first!");
                    return ret;
                }

                string _host = Parameter["host"];
                string _recordType = Parameter["recordType"];
                string customInternalDNS = string.Empty;

                /* Has to be in a seperate try-catch so parametereditor gets the message*/
                try
                {
                    customInternalDNS = Parameter["customInternalDNS"];
                }
                catch (Exception) { }

                // An unsupported record type, or a host or DNS server that cannot be parsed,
                // throws into the catch below; a failed lookup instead returns an empty list and
                // ends in the "No records found" branch.
                List<string> res = funcs.resolveRecordFromHost(_host, _recordType, customInternalDNS);

                if (res.Count == 0)
                {
                    ret.setError("No records found!");
                    return ret;
                }

                foreach (string s in res)
                    ret.addValue(s, s);

            }
            catch (Exception e)
            {
                log4.Debug("MXToolbox, error handling remote data", e);
                ret.setError("Could not receive necessary data!");
            }

            return ret;
        }

        public bool no_arguments()
        {
            return (isParameterEmpty("host") || isParameterEmpty("recordType") || isParameterEmpty("expectedResult"));
        }

        /// <summary>
        /// A smaller set than no_arguments, because listing records does not need the expected
        /// result.
        /// </summary>
        public bool no_arguments_list()
        {
            return (isParameterEmpty("host") || isParameterEmpty("recordType"));
        }
    }
}
