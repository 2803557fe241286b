/*
 * Combines the states of several other monitored agents into one check result. The check is driven
 * by a condition expression that names those agents as bracketed IDs. execute validates the
 * parameters and passes them, with a fresh Result, to getConcentratorInfo. That method fetches
 * each referenced agent and its state through the API, retrying state reads. It then sorts the
 * agents into error, OK and no-state groups and reports any fetch failures. If nothing has failed,
 * it replaces each ID with a quoted state literal, evaluates the expression with RpnParser and
 * sets the result from the boolean, with a text report as the result's message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.API;
using QuaneVex.API.Data;
using QuaneVex.Agents.Helpers.RpnParser;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuaneVex.Agents.BasicConcentratorAgent
{
    [Agent("BasicConcentratorAgent", "2C235870-D83C-46AB-A68E-7F4876043926", true, Author = "Alex Sample", Version = "1.0", CreateDate = "11.06.2015", Category = "Operating System")]
    public class BasicConcentratorAgent : GenericAgent
    {
        private ConcentratorFuncs funcs = new ConcentratorFuncs();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(BasicConcentratorAgent));
        /// <summary>
        /// Always returns a Result. Missing required parameters give MissingArgument without any
        /// API calls, and exceptions raised while reading parameters are turned into UnknownError
        /// here.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            // Returning here skips the "summary" value that every other path adds before
            // returning.
            if (no_arguments())
            {
                result.State = ResultState.MissingArgument;
                return result;
            }

            try
            {
                string apiKey = Parameter["apiKey"];
                string compareString = Parameter["condition"];
                string successMessage = string.Empty;
                string errorMessage = string.Empty;
                int badThreshold = 0;

                if (!isParameterEmpty("errorMsg"))
                    errorMessage = Parameter["errorMsg"];
                if (!isParameterEmpty("successMsg"))
                    successMessage = Parameter["successMsg"];

                if (!isParameterEmpty("threshold"))
                {
                    // A non-numeric threshold is swallowed and falls back to 0 instead of failing
                    // the check.
                    try { badThreshold = Int32.Parse(Parameter["threshold"]); }
                    catch { badThreshold = 0; }
                }

                result = funcs.getConcentratorInfo(apiKey, compareString, successMessage, errorMessage, badThreshold, result);
            }
            catch (System.Exception ex)
            {
                // This catch replaces result.Message with a fixed text, so any report
                // getConcentratorInfo may have built is not kept.
                log4.Error("BasicConcentrator execute", ex);
                result.State = ResultState.UnknownError;
                result.Message = "An unknown occured during the initalisation of our concentrator check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.UnknownError));
            }
            // Added after both the success and failure paths, so "summary" always mirrors the
            // final State.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// True when either apiKey or condition is empty; both are required, while the messages and
        /// threshold are optional.
        /// </summary>
        public bool no_arguments()
        {
            return (isParameterEmpty("apiKey") || isParameterEmpty("condition"));
        }
    }

    /// <summary>
    /// Holds the fetching, classification and condition evaluation for the agent. It keeps no state
    /// between calls apart from its static logger.
    /// </summary>
    class ConcentratorFuncs
    {
        /// <summary>
        /// Uses the BasicConcentratorAgent type for the logger name, so entries from both classes
        /// appear under one logger.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(BasicConcentratorAgent));

        /// <summary>
        /// Works in two guarded phases: gathering agent states, then building the report and
        /// evaluating the condition. The second phase only evaluates if the first left result.State
        /// at Ok. The passed Result is changed in place and also returned.
        /// </summary>
        public Result getConcentratorInfo(string apiKey, string compareString, string successMessage, string errorMessage, int badThreshold, Result result)
        {
            // The three dictionaries are keyed by the ID without brackets. After gathering they
            // are merged into this list in the order no-state, error, OK, which is the order the
            // report prints them.
            List<KeyValuePair<string, ConcentratorAgent>> agents = new List<KeyValuePair<string, ConcentratorAgent>>();
            Dictionary<string, ConcentratorAgent> agentsErr = new Dictionary<string, ConcentratorAgent>();
            Dictionary<string, ConcentratorAgent> agentsSucc = new Dictionary<string, ConcentratorAgent>();
            Dictionary<string, ConcentratorAgent> agentsNoState = new Dictionary<string, ConcentratorAgent>();

            StringBuilder message = new StringBuilder();
            message.AppendLine("Sensor Concentrator Overview");
            message.AppendLine("-----------------------------------------------");

            try
            {
                // Bare Error and OK literals in the condition are quoted so they match the quoted
                // literals substituted for agent IDs later, for example [7] == Error becomes [7]
                // == "Error". If a quoted form is already present anywhere, no occurrence of that
                // word is quoted.
                if (compareString.Contains("Error") && !compareString.Contains("\"Error\""))
                {
                    compareString = compareString.Replace("Error", "\"Error\"");
                }
                if (compareString.Contains("OK") && !compareString.Contains("\"OK\""))
                {
                    compareString = compareString.Replace("OK", "\"OK\"");
                }

                Connect con = new Connect(apiKey);
                // The lazy pattern takes each shortest [..] span, and Value includes the brackets,
                // so "[12] && [13]" yields "[12]" and "[13]".
                Regex r = new Regex(@"\[(.*?)\]");
                var aIds = r.Matches(compareString).Cast<Match>().Select(p => p.Value).ToArray();
                Dictionary<string, string> failedAgents = new Dictionary<string, string>();

                foreach (string agentId in aIds)
                {
                    try
                    {
                        string seenId = agentId.Replace("[", "").Replace("]", "");
                        // An ID that appears several times in the condition is fetched only once.
                        // failedAgents is keyed by the bracketed form, while the other collections
                        // use the bare ID.
                        if (!failedAgents.ContainsKey(agentId) && !agentsNoState.ContainsKey(seenId) && !agentsErr.ContainsKey(seenId) && !agentsSucc.ContainsKey(seenId))
                        {
                            string sanitizedagentId = agentId.Replace("[", "").Replace("]", "");
                            QuaneVex.API.Data.Agent a_t = con.getAgent(sanitizedagentId);
                            // An agent with an empty name counts as an unknown ID. The throw lands
                            // in the per-agent catch below, so that ID is recorded as failed and
                            // the loop continues.
                            if (string.IsNullOrEmpty(a_t.name))
                                throw new Exception("Agent ID incorrect");
                            List<AgentState> state = null;

                            // Retry configuration for getAgentState
                            int maxRetries = 3;
                            // Only the state read is retried, not getAgent. There are up to three
                            // attempts, with pauses of 5 s after the first failure and 10 s after
                            // the second. The final exception is rethrown into the per-agent
                            // catch.
                            for (int attempt = 1; attempt <= maxRetries; attempt++)
                            {
                                try
                                {
                                    state = con.getAgentState(sanitizedagentId);
                                    break; // Success, exit loop
                                }
                                catch (Exception ex)
                                {
                                    log4.Warn($"API Exception on attempt {attempt}/{maxRetries} for agent {sanitizedagentId}: {ex.Message}");
                                    
                                    if (attempt == maxRetries)
                                    {
                                        throw; // Re-throw on final attempt
                                    }
                                    
                                    // Wait before retrying (linear backoff: 5s, 10s)
                                    System.Threading.Thread.Sleep(attempt * 5000);
                                }
                            }

                            ConcentratorAgent ca_t = new ConcentratorAgent();
                            ca_t.Agent = a_t;
                            // Only the first entry of the returned state list decides the agent's
                            // state. The loop below only logs every entry at debug level.
                            if (state.Count > 0)
                            {
                                ca_t.State = state[0];

                                /* DEBUG */
                                int counter = 0;
                                foreach (AgentState test in state)
                                {
                                    log4.Debug(counter + ": (" + test.aId + "): " + test.state + "; Msg: " + test.message + "; Resolved: " + test.resolved);
                                    counter++;
                                }
                                /* DEBUG */
                            }
                            else
                            {
                                // An empty state list leaves State null, which puts the agent in
                                // the no-state group.
                                ca_t.State = null;
                            }

                            if (ca_t.State != null)
                            {
                                // A state flag of true means the agent is in error; false means
                                // OK.
                                if (ca_t.State.state == true)
                                {
                                    agentsErr.Add(sanitizedagentId, ca_t);
                                }
                                else
                                {
                                    agentsSucc.Add(sanitizedagentId, ca_t);
                                }
                            }
                            else
                            {
                                agentsNoState.Add(sanitizedagentId, ca_t);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("BasicContrator, in getAgent", ex);
                        // The ID is kept with its brackets along with the exception text, and
                        // later listed in the report and the "fAgents" values.
                        failedAgents.Add(agentId, ex.Message);
                    }
                }

                agents = agentsNoState.ToList();
                agents.AddRange(agentsErr.ToList());
                agents.AddRange(agentsSucc.ToList());

                //Conncetor agent procent of concentrator
                double aProc = (double)failedAgents.Count + (double)agentsErr.Count;
                double splProc = (double)agents.Count + (double)failedAgents.Count;
                double procent = aProc / splProc;

                // One failed agent is enough to set UnknownError, which skips condition evaluation
                // in the next phase. The report then holds only the header and the failure list.
                // Each failure is added under the same "fAgents" key.
                if (failedAgents.Any())
                {
                    message.AppendLine("-ERROR: Not all agent information could be received!!");
                    message.AppendLine("---Failed Agent ids:");
                    foreach (KeyValuePair<string, string> agent in failedAgents)
                    {
                        ResultValue rv = new ResultValue(ResultState.UnknownError);
                        result.State = ResultState.UnknownError;
                        message.AppendLine("-------ID: " + agent.Key);
                        message.AppendLine("-------Message: " + agent.Value);
                        rv.addValue("id", agent.Key);
                        rv.addValue("msg", agent.Value);
                        result.addValue("fAgents", rv);
                        message.AppendLine();
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("BasicConcentrator init", ex);
                result.State = ResultState.UnknownError;
                message.AppendLine("An unknown occured during the initalisation of our concentrator check!");
                result.addValue("unknownInitErr", new ResultValue(ResultState.UnknownError));
            }

            try
            {
                // Agent details and evaluation run only while no earlier step has set an error
                // state.
                if (result.State == ResultState.Ok)
                {
                    foreach (KeyValuePair<string, ConcentratorAgent> agent in agents)
                    {
                        ResultValue rv = new ResultValue(ResultState.Info);
                        rv.addValue("id", agent.Key);
                        rv.addValue("name", agent.Value.Agent.name);
                        message.AppendLine("--Agent: " + agent.Key);
                        message.AppendLine("---------Name: " + agent.Value.Agent.name);
                        if (agent.Value.State != null)
                        {
                            if (agent.Value.State.state)
                            {
                                rv.addValue("isErr", 1);
                                // The bare ID is replaced everywhere it occurs, and its brackets
                                // stay until they are stripped below. For example, [12] == "Error"
                                // with agent 12 in error becomes ["Error"] == "Error" and then
                                // "Error" == "Error".
                                compareString = compareString.Replace(agent.Key, "\"Error\"");
                                message.AppendLine("---------State: Error");
                            }
                            else
                            {
                                rv.addValue("isSucc", 1);
                                compareString = compareString.Replace(agent.Key, "\"OK\"");
                                message.AppendLine("---------State: OK");
                            }
                        }
                        else
                        {
                            rv.addValue("noStat", 1);
                            // Agents without state are given the literal NotInitalized. The
                            // condition can test for it like the other two states.
                            compareString = compareString.Replace(agent.Key, "\"NotInitalized\"");
                            message.AppendLine("---------State: NotInitalized");
                        }
                        message.AppendLine();

                        result.addValue("agentInfo", rv);
                    }

                    // Strips every remaining bracket, including those around the substituted
                    // literals, so the parser sees only quoted literals and operators.
                    compareString = compareString.Replace("[", "").Replace("]", "");

                    message.AppendLine();
                    message.AppendLine("Condition Overview");
                    message.AppendLine("------------------------------------------------");

                    RpnParser rpnParser = null;

                    bool rpnParserResult = false;
                    try
                    {
                        // A failure while building or evaluating the expression sets UnknownError.
                        // This keeps the following block, which calls methods on rpnParser, from
                        // running when rpnParser may still be null.
                        rpnParser = new RpnParser(compareString);
                        rpnParserResult = (bool)rpnParser.getConditionValue();
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Concentrator, rpn parse", ex);
                        ResultValue rv = new ResultValue(ResultState.UnknownError);
                        rv.addValue("msg", "unknown");
                        result.State = ResultState.UnknownError;
                        result.addValue("rpnParsingErr", rv);
                        message.AppendLine("--ERROR: Problems while evaluating the given condition");
                        message.AppendLine("----RAW: Unknown");
                    }

                    if (result.State == ResultState.Ok)
                    {
                        // The parser can report a problem through its error message without
                        // throwing. A non-empty message counts as a failure even though a value
                        // was returned.
                        if (!String.IsNullOrEmpty(rpnParser.getErrorMessage()))
                        {
                            message.AppendLine("--ERROR: Problems while evaluating the given condition");
                            message.AppendLine("----RAW: " + rpnParser.getErrorMessage());
                            result.State = ResultState.UnknownError;
                            ResultValue rv = new ResultValue(ResultState.UnknownError);
                            rv.addValue("msg", rpnParser.getErrorMessage());
                            result.addValue("rpnParsingErr", rv);
                        }
                        else
                        {
                            ResultValue rv = null;
                            // A condition that evaluates to true keeps the result Ok and adds the
                            // optional success message. False makes the whole check UnknownError
                            // and adds the optional error message.
                            if (rpnParserResult == true)
                            {
                                rv = new ResultValue(ResultState.Ok);
                                message.AppendLine("--OK: Condition is correct");

                                if (!String.IsNullOrEmpty(successMessage))
                                {
                                    rv.addValue("message", successMessage);
                                    message.AppendLine("-----Message: " + successMessage);
                                }
                            }
                            else
                            {
                                rv = new ResultValue(ResultState.UnknownError);
                                message.AppendLine("--ERROR: Condition is incorrect");
                                result.State = ResultState.UnknownError;

                                if (!String.IsNullOrEmpty(errorMessage))
                                {
                                    rv.addValue("message", errorMessage);
                                    message.AppendLine("-----Message: " + errorMessage);
                                }
                            }

                            // Stores the condition after substitution, so the report shows which
                            // state literals were actually evaluated.
                            rv.addValue("cond", compareString);
                            message.AppendLine("-----Condition: " + compareString);
                            result.addValue("condInfo", rv);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("BasicConcentrator exec,", ex);
                result.State = ResultState.UnknownError;
                message.AppendLine("An unknown occured during the execution of our concentrator check!");
                result.addValue("unknownError", new ResultValue(ResultState.UnknownError));
            }

            // The report text is written on every path through this method, including after caught
            // exceptions.
            result.Message = message.ToString();
            return result;
        }
    }

    /// <summary>
    /// Pairs a fetched agent with the state entry chosen for it. A null State means the API
    /// returned no state entries for that agent.
    /// </summary>
    public class ConcentratorAgent
    {
        private string id = string.Empty;

        private QuaneVex.API.Data.Agent agent;

        private AgentState state;

        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        public QuaneVex.API.Data.Agent Agent
        {
            get { return agent; }
            set { agent = value; }
        }

        public AgentState State
        {
            get { return state; }
            set { state = value; }
        }
    }
}
