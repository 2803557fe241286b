/*
 * Gathers update information through a helper. execute reads optional agent parameters into typed
 * settings, keeping defaults where they are missing. It then passes them, with a prepared Result,
 * to the shared TrendMicroUpdateFuncs instance, whose returned Result it reports.
 * getConfigurations offers a configuration only when that helper reports an installation, and
 * getRemoteData serves the helper's pattern list for the ignoredPattern setting. Errors are logged
 * through one static logger and become Error states or error messages instead of exceptions,
 * except in getList.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.TrendMicroUpdateAgent
{
    [Agent("TrendMicroUpdateAgent", "50C9E8B5-1638-4d45-9ED6-9746E53CB9D2", true,
        Author = "Jordan Sample", Version = "1.0", CreateDate = "22.06.2010", Category = "Operating System")]
    public class TrendMicroUpdateAgent : GenericAgent
    {
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(TrendMicroUpdateAgent));
        /// <summary>
        /// One helper instance per agent, used by execute, getConfigurations and getRemoteData. The
        /// helper does the inspection; this class only gathers settings and reports.
        /// </summary>
        private TrendMicroUpdateFuncs funcs = new TrendMicroUpdateFuncs();

        public override Result execute()

        {
            // Created before any parsing so the outer catch can still mark and return it. The
            // helper receives it, and the helper's return value replaces it.
            var result = new Result("main", 102, Guid);

            try
            {
                // The default applies when the parameter is absent or empty. If present but not a
                // number, TryParse still overwrites the variable, so "abc" gives 0 rather than 2,
                // while "5" gives 5.
                var daysServer = 2;
                try
                {
                    // Each parameter has its own empty catch, so a failing lookup keeps only that
                    // default and the remaining parameters are still read.
                    if (!isParameterEmpty("daysServer"))
                    {
                        int.TryParse(Parameter["daysServer"], out daysServer);
                    }
                }
                catch (Exception)
                {
                }

                var checkVirusInfection = false;
                try
                {
                    if (!isParameterEmpty("checkVirusInfection"))
                    {
                        bool.TryParse(Parameter["checkVirusInfection"], out checkVirusInfection);
                    }
                }
                catch (Exception)
                {
                }

                // For every flag, text that bool.TryParse rejects (for example "yes") yields
                // false. This matters here because checkManaged defaults to true.
                var checkManaged = true;
                try
                {
                    if (!isParameterEmpty("checkManaged"))
                    {
                        bool.TryParse(Parameter["checkManaged"], out checkManaged);
                    }
                }
                catch (Exception)
                {
                }

                var checkRemoteManager = false;
                try
                {
                    if (!isParameterEmpty("checkRemoteManager"))
                    {
                        bool.TryParse(Parameter["checkRemoteManager"], out checkRemoteManager);
                    }
                }
                catch (Exception)
                {
                }

                var ignoreRealtimeScan = false;
                try
                {
                    if (!isParameterEmpty("ignoreRealtimeScan"))
                    {
                        bool.TryParse(Parameter["ignoreRealtimeScan"], out ignoreRealtimeScan);
                    }
                }
                catch (Exception)
                {
                }

                var notifyHotfixes = false;
                try
                {
                    if (!isParameterEmpty("notifyHotfixes"))
                    {
                        bool.TryParse(Parameter["notifyHotfixes"], out notifyHotfixes);
                    }
                }
                catch (Exception)
                {
                }


                // Passed through as raw text; nothing here parses or validates it.
                var ignoredPattern = string.Empty;
                try
                {
                    if (!isParameterEmpty("ignoredPattern"))
                    {
                        ignoredPattern = Parameter["ignoredPattern"];
                    }
                }
                catch (Exception)
                {
                }

                var alertHandledVirus = false;
                try
                {
                    if (!isParameterEmpty("alertHandledVirus"))
                    {
                        bool.TryParse(Parameter["alertHandledVirus"], out alertHandledVirus);
                    }
                }
                catch (Exception)
                {
                }

                var infectionLookbackDays = 2;
                try
                {
                    if (!isParameterEmpty("infectionLookbackDays"))
                    {
                        // Unlike daysServer, bad or non-positive values are reset: "0", "-3" and
                        // "x" all give 2, while "7" gives 7.
                        if (!int.TryParse(Parameter["infectionLookbackDays"], out infectionLookbackDays) ||
                            infectionLookbackDays < 1)
                        {
                            infectionLookbackDays = 2;
                        }
                    }
                }
                catch (Exception)
                {
                }

                // All ten settings are positional and several adjacent ones are bools, so a
                // swapped argument would still compile; the order must match the helper's
                // parameters.
                result = funcs.getTrendMicroUpdateInformationV2(ContainerLink, daysServer, checkVirusInfection, checkManaged, checkRemoteManager,
                    ignoreRealtimeScan, notifyHotfixes, ignoredPattern, alertHandledVirus, infectionLookbackDays, result);
            }
            catch (Exception ex)
            {
                // Reached when something outside the per-parameter catches throws, mainly the
                // helper call. The result is forced to Error with a fixed message and an
                // unknownInitErr marker value.
                log4.Error(@"Trend Micro init", ex);

                result.State = ResultState.Error;
                result.Message = @"--Unknown error occured while initializing the update information!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Added on both paths after the helper or the catch has set State, so summary mirrors
            // the final state of the returned result.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("RAW-RESULT: " + result);
            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool no_arguments()
        {
            return false;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            var lst = new List<AgentConfiguration>();
            try
            {
                // Yields one entry when the helper reports an installation and otherwise an empty
                // list. An exception from the check is logged and also leaves the list empty.
                if (funcs.isTrendMicroInstalled())
                {
                    var ac = new AgentConfiguration(AgentType, "Trend Micro Update", 30);
                    lst.Add(ac);
                }
            }
            catch (Exception ex)
            {
                log4.Error("TrendMicro isInstallable" + ex);
            }

            return lst;
        }

        public override RemoteData getRemoteData(string information)
        {
            var rd = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    rd.setError("Not all arguments filled out!");
                }
                else
                {
                    var lst = new Dictionary<string, string>();

                    // Only the ignoredPattern key is served; any other information value returns
                    // an empty RemoteData with no error set.
                    if (information == "ignoredPattern")
                    {
                        try
                        {
                            // Each key/value pair from the helper is copied into the response. An
                            // empty dictionary is reported as an error rather than as an empty
                            // value set.
                            lst = funcs.getPattern();
                            if (lst.Count == 0)
                            {
                                rd.setError("No entries found!");
                            }
                            else
                            {
                                foreach (KeyValuePair<string, string> entry in lst)
                                {
                                    rd.addValue(entry.Key, entry.Value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Pattern failures get a fixed message, whereas the outer catch below
                            // forwards the raw exception message.
                            log4.Error("TrendMicro remoteData pattern", ex);
                            rd.setError("Could not load TrendMicro pattern!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("TrendMicro, getRemoteData", ex);
                rd.setError(ex.Message);
            }

            return rd;
        }
    }
}
