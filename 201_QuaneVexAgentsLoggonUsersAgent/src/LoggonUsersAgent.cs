/*
 * Checks the local machine's terminal-services sessions for one user and domain and reports the
 * outcome as an agent result. The agent's execute reads the neededUser, neededDomain and optional
 * reverse parameters, returns NotConfigured when user or domain is empty, and otherwise passes its
 * result to checkCurrentUsers. That method opens the local server through Cassia, compares each
 * session's user and domain case-insensitively, adds a value per session and builds a text report
 * into the result's message. The reverse flag inverts the verdict: a matching session is Okay
 * normally but an Error when reversed, and finding none is the opposite. A summary value mirroring
 * the final state is added last.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Principal;
using System.Text;

namespace QuaneVex.Agents.LoggonUsersAgent
{
    /// <summary>
    /// Holds the session check separately from the agent, so the agent only parses parameters and
    /// delegates.
    /// </summary>
    class LoggonUserFuncs
    {
        /// <summary>
        /// Named after the agent type, so log lines from both classes appear under one logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(LoggonUsersAgent));

        /// <summary>
        /// Mutates and returns the same result instance it receives, setting State,
        /// MeasurementValues, per-session values and Message; every failure is caught here and
        /// reported as Error rather than thrown.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result checkCurrentUsers(string compareUser, string compareDomain, bool reverse, QuaneVex.DataTypes.Agents.Result result)
        {
            // Collects report lines for sessions that do not match, printed after the main section
            // only if non-empty.
            StringBuilder userBuilder = new StringBuilder();
            // Set once any session matches; checked after the loop to decide the "usernotFound"
            // entry and, in the non-matching branch, to keep "Logged on" at 1.
            bool foundValidUser = false;
            StringBuilder resultMessage = new StringBuilder();
            resultMessage.AppendLine("Loggon User Overview");
            resultMessage.AppendLine("---------------------------------------------");
            try
            {
                //Defines the measurementvalue
                if (reverse)
                {
                    // Reverse mode starts the measurement at 1 and normal mode at 0, before any
                    // session is inspected.
                    result.MeasurementValues = new MeasurementValues(1, MeasurementUnit.Value);
                }
                else
                {
                    result.MeasurementValues = new MeasurementValues(0, MeasurementUnit.Value);
                }

                Cassia.ITerminalServicesManager manager = new Cassia.TerminalServicesManager();

                using (Cassia.ITerminalServer server = manager.GetLocalServer())
                {
                    // The server is opened before sessions are read; the using block disposes it
                    // even when an exception escapes to the outer catch.
                    server.Open();
                    List<Cassia.ITerminalServicesSession> sessions = null;

                    try
                    {
                        sessions = (List<Cassia.ITerminalServicesSession>)server.GetSessions();
                    }
                    catch (Exception)
                    {
                        // On a first failure the thread waits 20000 ms (20 seconds) and retries
                        // exactly once; a second failure marks the result as Error.
                        System.Threading.Thread.Sleep(20000);
                        try
                        {
                            sessions = (List<Cassia.ITerminalServicesSession>)server.GetSessions();
                        }
                        catch (Exception ex)
                        {
                            log4.Error("LoggonUser getSessions", ex);
                            result.addValue("unknownErr", new DataTypes.Agents.ResultValue(ResultState.Error));
                            resultMessage.AppendLine("Failed to receive current user sessions!");
                            result.State = ResultState.Error;
                        }
                    }

                    // Skips evaluation when the retry failed, since sessions is then still null
                    // and State has been set to Error.
                    if (result.State == ResultState.Okay)
                    {
                        // With zero sessions the verdict depends only on reverse: no session is
                        // Okay when reversed and an Error otherwise.
                        if (sessions.Count == 0)
                        {
                            if (reverse)
                            {
                                result.State = ResultState.Okay;
                                resultMessage.AppendLine("OK: No session found!");
                                result.addValue("noSess", new DataTypes.Agents.ResultValue(ResultState.Okay));
                            }
                            else
                            {
                                result.State = ResultState.Error;
                                resultMessage.AppendLine("ERROR: No session found!");
                                result.addValue("noSess", new DataTypes.Agents.ResultValue(ResultState.Error));
                            }
                        }
                        else
                        {
                            // Enumerates a fresh GetSessions call rather than the sessions list,
                            // which was only used for the count above.
                            foreach (Cassia.ITerminalServicesSession session in server.GetSessions())
                            {
                                try
                                {
                                    // Sessions without an account, such as idle console or
                                    // listener sessions, are neither matched nor listed.
                                    if (session.UserAccount != null)
                                    {
                                        // Comparison lowercases both sides, so "Bob" in "CORP"
                                        // matches parameters "bob" and "corp"; both user and
                                        // domain must match.
                                        if (session.UserName.ToLower().Equals(compareUser.ToLower())
                                            && session.DomainName.ToLower().Equals(compareDomain.ToLower()))
                                        {
                                            foundValidUser = true;
                                            ResultValue currentUser = null;

                                            if (reverse)
                                            {
                                                // In reverse mode one matching session is enough to
                                                // turn the whole result into an Error.
                                                result.State = ResultState.Error;
                                                currentUser = new ResultValue(ResultState.Error);
                                                resultMessage.AppendLine("ERROR: User has a valid session");
                                            }
                                            else
                                            {
                                                currentUser = new ResultValue(ResultState.Okay);
                                                resultMessage.AppendLine("OK: User has a valid session");
                                            }

                                            currentUser.addValue("name", session.UserName);
                                            currentUser.addValue("domain", session.DomainName);
                                            // Login and last-input times are stored as strings in
                                            // the current culture's format.
                                            currentUser.addValue("lastlogin", session.LoginTime.ToString());
                                            resultMessage.AppendLine("User: " + session.UserName + ", Domain: " + session.DomainName + " Login: " + session.LoginTime.ToString());

                                            // LastInputTime is nullable; the line is only written
                                            // and stored when the server reports a value.
                                            if (session.LastInputTime.HasValue)
                                            {
                                                resultMessage.AppendLine("----Last input: " + session.LastInputTime.ToString());
                                                currentUser.addValue("lastinput", session.LastInputTime.ToString());
                                            }

                                            // Each matching session adds its own "validUserInfo"
                                            // entry, so one user with several sessions yields
                                            // several entries.
                                            result.addValue("validUserInfo", currentUser);

                                            try
                                            {
                                                result.MeasurementValues.setValue("Logged on", 1);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                        else
                                        {
                                            // Non-matching sessions are informational only and
                                            // never change the result's State.
                                            ResultValue otherUser = new ResultValue(ResultState.Info);

                                            otherUser.addValue("name", session.UserName);
                                            otherUser.addValue("domain", session.DomainName);
                                            otherUser.addValue("lastlogin", session.LoginTime.ToString());
                                            userBuilder.AppendLine("User: " + session.UserName + ", Domain: " + session.DomainName + " Login: " + session.LoginTime.ToString());

                                            if (session.LastInputTime.HasValue)
                                            {
                                                userBuilder.AppendLine("----Last input: " + session.LastInputTime.ToString());
                                                otherUser.addValue("lastinput", session.LastInputTime.ToString());
                                            }

                                            // Every non-matching session is added under the same
                                            // "otherUserInfo" key.
                                            result.addValue("otherUserInfo", otherUser);

                                            try
                                            {
                                                // A non-matching session sets "Logged on" to 0 only
                                                // while no matching session has been seen.
                                                result.MeasurementValues.setValue("Logged on", foundValidUser ? 1 : 0);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }
                                }
                                catch (Win32Exception)
                                {
                                    // A Win32 error while reading one session skips just that
                                    // session and continues with the rest.
                                    continue;
                                }
                            }

                            // Reached only when sessions existed but none matched; this mirrors
                            // the zero-session verdict, Okay when reversed and Error otherwise.
                            if (!foundValidUser)
                            {
                                ResultValue notFound = null;
                                if (reverse)
                                {
                                    notFound = new ResultValue(ResultState.Okay);
                                    resultMessage.AppendLine("OK: No session found (regarding your entered username and domain)!");
                                }
                                else
                                {
                                    notFound = new ResultValue(ResultState.Error);
                                    result.State = ResultState.Error;
                                    resultMessage.AppendLine("ERROR: No session found! (regarding your entered username and domain)");
                                }
                                result.addValue("usernotFound", notFound);
                            }
                        }
                    }

                    // Appends the other-sessions block only if at least one non-matching session
                    // was recorded.
                    if (userBuilder.ToString() != string.Empty)
                    {
                        resultMessage.AppendLine("");
                        resultMessage.AppendLine("Other sessions");
                        resultMessage.AppendLine("----------------------------------");
                        resultMessage.AppendLine(userBuilder.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the retry, such as opening the server or the list cast,
                // and reports them as Error with an "unknownErr" value.
                log4.Error("LoggonUser in method", ex);

                result.addValue("unknownErr", new DataTypes.Agents.ResultValue(ResultState.Error));

                resultMessage.AppendLine("Failed to receive current users!");
                result.State = ResultState.Error;
            }

            // Message is assigned on every path, including after the outer catch, so the report
            // always reaches the caller.
            result.Message = resultMessage.ToString();

            return result;
        }

    }
    
    [AgentAttribute("LoggonUsersAgent", "10AA0671-7490-4d1a-AA3A-C4CCFA3B8E93", true, Author = "Alex Example", Version = "1.0", CreateDate = "26.07.2010", Category = "Operating System")]
    public class LoggonUsersAgent : GenericAgent
    {
        /// <summary>
        /// One helper instance is kept per agent; it holds no state between calls.
        /// </summary>
        LoggonUserFuncs funcs = new LoggonUserFuncs();

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(LoggonUsersAgent));

        /// <summary>
        /// Returns NotConfigured without checking sessions when user or domain is empty; otherwise
        /// the result carries the check's verdict plus a closing "summary" value.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 100, Guid);
            result.OnlyMainStateRelevant = true;

            if (no_arguments())
            {
                result.State = ResultState.NotConfigured;
                return result;
            }

            string neededUser = String.Empty;
            string neededDomain = String.Empty;
            bool reverse = false;

            try
            {
                neededUser = Parameter["neededUser"];
                neededDomain = Parameter["neededDomain"];

                // reverse stays false unless given; Boolean.Parse accepts only "true" or "false"
                // (case-insensitive), and anything else throws and is reported below.
                if (!isParameterEmpty("reverse"))
                {
                    reverse = Boolean.Parse(Parameter["reverse"]);
                }
            }
            catch (Exception ex)
            {
                log4.Error("LoggonUsersAgent execute parameters", ex);
                result.addValue("unknownInitErr", new DataTypes.Agents.ResultValue(ResultState.Error));
                // A parameter failure sets State to Error, which makes the check below skip the
                // session lookup.
                result.Message = "Failed to read settings. Everything entered correctly?";
                result.State = ResultState.Error;
            }

            if (result.State == ResultState.Okay)
            {
                try
                {
                    // The returned object is the same result passed in, now carrying state, values
                    // and message.
                    result = funcs.checkCurrentUsers(neededUser, neededDomain, reverse, result);
                }
                catch (Exception ex)
                {
                    log4.Error("LoggonUsersAgent execute function call", ex);
                    result.addValue("unknownInitErr", new DataTypes.Agents.ResultValue(ResultState.Error));
                    result.Message = "Failed to receive current users!";
                    result.State = ResultState.Error;
                }
            }

            // Added last so it reflects the final state after every earlier branch, including
            // parameter and call failures.
            ResultValue summarySection = new ResultValue(result.State);
            result.addValue("summary", summarySection);

            return result;
        }

        /// <summary>
        /// True when either required parameter is empty, which makes execute report NotConfigured.
        /// </summary>
        private bool no_arguments()
        {
            if (isParameterEmpty("neededUser") || isParameterEmpty("neededDomain"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// This agent offers no lists; any caller gets a NotSupportedException.
        /// </summary>
        public override string getList(string information)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This agent offers no configurations; any caller gets a NotSupportedException.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new NotSupportedException();
        }
    }
}
