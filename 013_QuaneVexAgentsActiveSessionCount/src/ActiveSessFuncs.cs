/*
 * Counts the local machine's terminal-services sessions whose protocol matches the requested types
 * and checks that count against a limit. It can also check the number of disconnected sessions
 * against a second limit, then writes the verdict into the caller's Result. The Cassia session
 * list is read once, retried once after a pause, and walked to fill a matched list and a
 * disconnected sublist. The result gains a summary under "sessSum", one "sessInfo" value per
 * matched session and one "discSessInfo" value per disconnected session. A text report built
 * alongside becomes the result message.
 */
using Cassia;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;


namespace QuaneVex.Agents.ActiveSessionCountAgent
{
    class ActiveSessFuncs
    {
        /// <summary>
        /// The logger is taken for the agent type, so entries from here share the agent's logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ActiveSessionCountAgent));

        /// <summary>
        /// maxSess is the highest allowed matched count. type is searched for the substrings
        /// "legacy", "console" and "rdp". A negative maxDiscSess switches the disconnected check
        /// off. The passed result is changed in place and also returned.
        /// </summary>
        public Result getActiveSessFuncs(int maxSess, string type, int maxDiscSess, Result result)
        {
            // A measurement container sized with maxSess is created only when the caller has not
            // supplied one.
            if (result.MeasurementValues == null)
                result.MeasurementValues = new MeasurementValues(maxSess, MeasurementUnit.Integer);

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Session Overview");
            sb.AppendLine("--------------------------------------");

            // calling Cassia library
            try
            {
                // The local server object is disposed by the using block once the evaluation ends,
                // even on an exception.
                using (ITerminalServer server = new TerminalServicesManager().GetLocalServer())
                {
                    server.Open();
                    IList<ITerminalServicesSession> sessions = null;
                    try
                    {
                        sessions = server.GetSessions();
                        log4.Debug("TOTAL SESSIONS FOUND: " + sessions);
                    }
                    catch (Exception)
                    {
                        // A first failure is followed by a 20-second wait and one retry. Only a
                        // failure of the retry is logged and marks the result as Error.
                        Thread.Sleep(20000);
                        try
                        {
                            sessions = server.GetSessions();
                        }
                        catch (Exception e)
                        {
                            log4.Error("LoggonUser getSessions", e);
                            result.addValue("unknownListErr", new ResultValue(ResultState.Error));
                            sb.AppendLine("Failed to receive current user sessions!");
                            result.State = ResultState.Error;
                        }

                    }
                    // Evaluation runs only while the state is OK. A failed retry sets Error and so
                    // skips it, and so does any other state the caller passed in.
                    if (result.State == ResultState.OK)
                    {
                        int count = 0;
                        var fSessions = new List<ITerminalServicesSession>();
                        var discSesss = new List<ITerminalServicesSession>();

                        foreach (ITerminalServicesSession session in sessions)
                        {
                            log4.Debug("Name: " + session.UserName + ",State: " + session.ConnectionState + ",Type: " + session.ClientProtocolType);

                            // Sessions without a user name are never counted or listed.
                            if (!string.IsNullOrEmpty(session.UserName))
                            {
                                // Matching uses substring tests, so a type such as "rdp,console"
                                // counts both kinds. A session has one protocol type, so it is
                                // counted at most once. Disconnected sessions are gathered only
                                // among matched ones and only when the check is on, so they also
                                // stay in the matched list.
                                if ((type.Contains("legacy")) && (session.ClientProtocolType == ClientProtocolType.Legacy))
                                {
                                    count++;
                                    fSessions.Add(session);
                                    if ((maxDiscSess >= 0) && (session.ConnectionState == ConnectionState.Disconnected))
                                        discSesss.Add(session);
                                }
                                if ((type.Contains("console")) && (session.ClientProtocolType == ClientProtocolType.Console))
                                {
                                    count++;
                                    fSessions.Add(session);
                                    if ((maxDiscSess >= 0) && (session.ConnectionState == ConnectionState.Disconnected))
                                        discSesss.Add(session);
                                }
                                if ((type.Contains("rdp")) && (session.ClientProtocolType == ClientProtocolType.RDP))
                                {
                                    count++;
                                    fSessions.Add(session);
                                    if ((maxDiscSess >= 0) && (session.ConnectionState == ConnectionState.Disconnected))
                                        discSesss.Add(session);
                                }
                            }
                        }

                        ResultValue sumResVal = null;
                        bool hasCritErr = false;
                        // Any "|,|" becomes a backslash only in the report text and the "type"
                        // value, because matching has already finished.
                        if (type.Contains("|,|"))
                            type = type.Replace("|,|", "\\");
                        // > session
                        if (count > maxSess)
                        {
                            // The limit is inclusive. With maxSess 20, 20 sessions are OK, while
                            // 21 set both this summary and the whole result to Error.
                            sumResVal = new ResultValue(ResultState.Error);
                            sb.AppendLine("ERROR: " + count.ToString() + " " + type + " sessions found!");
                            result.State = ResultState.Error;
                            hasCritErr = true;
                        }
                        else
                        {
                            sumResVal = new ResultValue(ResultState.OK);
                            sb.AppendLine("OK: " + count.ToString() + " " + type + " sessions found!");
                        }
                        // disconnected
                        if (maxDiscSess >= 0)
                        {
                            // The disconnected count and its state are stored only when the check
                            // is on. For example, maxDiscSess 0 turns any disconnected session
                            // into an error.
                            sumResVal.addValue("discSessCnt", discSesss.Count);
                            if (discSesss.Count > maxDiscSess)
                            {
                                sb.AppendLine("ERROR: " + discSesss.Count + " disconnected sessions found!");
                                result.State = ResultState.Error;
                                sumResVal.addValue("discSessState", ResultState.Error);
                                hasCritErr = true;
                            }
                            else
                            {
                                sb.AppendLine("OK: " + discSesss.Count + " disconnected sessions found!");
                                sumResVal.addValue("discSessState", ResultState.OK);
                            }
                        }

                        // summaryState is Error when either limit was exceeded, matching the Error
                        // already set on the whole result.
                        if (hasCritErr)
                            sumResVal.addValue("summaryState", ResultState.Error);
                        else
                            sumResVal.addValue("summaryState", ResultState.OK);

                        sumResVal.addValue("count", count);
                        sumResVal.addValue("type",  type);

                        result.addValue("sessSum", sumResVal);

                        // The measurement "sessions" carries the matched count, disconnected ones
                        // included.
                        result.MeasurementValues.setValue("sessions", count);

                        // list connected sessions
                        if (count > 0)
                        {
                            sb.AppendLine();
                            sb.AppendLine("Sessions connected");
                            sb.AppendLine("--------------------------------------");

                            foreach (ITerminalServicesSession session in fSessions)
                            {
                                sb.AppendLine("---User:        " + session.UserName);
                                sb.AppendLine("----Login:       " + session.LoginTime);
                                
                                // get some additional information
                                ResultValue resultValue = new ResultValue(ResultState.Unknown);

                                // just log if available
                                try
                                {
                                    // Missing or unreadable last-input data only drops that line.
                                    // The exception is swallowed so one session cannot abort the
                                    // listing.
                                    if ((session.LastInputTime != null) && (session.LastInputTime != DateTime.MinValue))
                                    {
                                        sb.AppendLine("----Last input:  " + session.LastInputTime);
                                        resultValue.addValue("linput", session.LastInputTime.ToString());
                                    }
                                }
                                catch (Exception)
                                {
                                    // ignore
                                }

                                try
                                {
                                    TimeSpan? idleTimeO = session.IdleTime;
                                    if (session.IdleTime != TimeSpan.MinValue)
                                    {
                                        // The int cast truncates minutes, so 90.7 minutes of idle
                                        // time is reported as 90.
                                        int idleMinutes = (int)session.IdleTime.TotalMinutes;
                                        sb.AppendLine(string.Format("----Idle Time:  {0} minutes", idleMinutes));
                                        resultValue.addValue("idleTime", idleMinutes.ToString());
                                    }
                                }
                                catch (Exception)
                                {
                                    // ignore
                                }
                                resultValue.addValue("user", session.UserName);
                                resultValue.addValue("login", session.LoginTime.ToString());
                                // Each matched session adds another value under the same key
                                // "sessInfo".
                                result.addValue("sessInfo", resultValue);
                            }
                        }
                        // list disconnected sessions
                        if (discSesss.Count > 0)
                        {
                            sb.AppendLine();
                            sb.AppendLine("Disconnected Sessions");
                            sb.AppendLine("--------------------------------------");
                            // Disconnected sessions are listed a second time here, without idle
                            // time.
                            foreach (ITerminalServicesSession session in discSesss)
                            {
                                sb.AppendLine("---User:        " + session.UserName);
                                sb.AppendLine("---Login:       " + session.LoginTime);
                                // get some additional information
                                ResultValue resultValue = new ResultValue(ResultState.Unknown);

                                // just log if available
                                try
                                {
                                    if ((session.LastInputTime != null) && (session.LastInputTime != DateTime.MinValue))
                                    {
                                        sb.AppendLine("---Last input:  " + session.LastInputTime);
                                        resultValue.addValue("linput", session.LastInputTime.ToString());
                                    }
                                }
                                catch (Exception)
                                {
                                    // ignore
                                }

                                resultValue.addValue("user", session.UserName);
                                resultValue.addValue("login", session.LoginTime.ToString());
                                result.addValue("discSessInfo", resultValue);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures outside the retried call, such as opening the server or reading session
                // data, mark the result Error and add "unknownErr".
                log4.Error("ActiveSessionCountAgent, funcs", e);
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.Message = "An unknown error has occured during the execution of our active session check!" ;
            }
            // The report text is assigned as the message at the end, after the catch as well.
            result.Message = sb.ToString();
            return result;
        }
    }
}
