/*
 * Records agent state changes in a Windows event log through one shared instance. The constructor
 * registers the event source when it is absent. stateUpdate asks AgentStateLogDB for the agent's
 * current state and writes an entry only when that state is flagged as a change. Errors are logged
 * through log4net rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using QuaneVex.Database.AgentStateLog;

namespace QuaneVex.Client.Container
{
    public class AgentStateEventlog
    {
        public static readonly AgentStateEventlog Instance = new AgentStateEventlog();
        private EventLog log;
        private readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(AgentStateEventlog));
        private readonly string SOURCE_NAME = "AgentState";
        private readonly string LOG_NAME = "QuaneVex Client History";

        private AgentStateEventlog()
        {
            log = createEventlog(SOURCE_NAME, LOG_NAME);
        }
   
        /// <summary>
        /// If the source check or registration throws, the error is logged and an EventLog bound to
        /// the source is still returned.
        /// </summary>
        private EventLog createEventlog(string source, string logName)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, logName);

                }
            }
            catch (Exception e)
            {
                log4.Error(e);
            }
            return new EventLog()
            {
                Source = source,
                Log = logName,
            };
        }

        public void stateUpdate(string agentId, string agentType, string message, string stateHash, Dictionary<string, string> actionData)
        {
            AgentStateLog currentState=AgentStateLogDB.Instance.getCurrentState(agentId);
            if (currentState == null || !currentState.IsStateChange)
                return;
            
            // The event id is the numeric part of the state hash: "OK42" becomes "42" and parses
            // to 42, while any leftover non-numeric text fails TryParse and leaves eventid at 0.
            stateHash = stateHash.ToLowerInvariant().Replace("ok", "").Replace("error", "");
            int eventid = 0;
            Int32.TryParse(stateHash, out eventid);

            try
            {
                string actionDataString = string.Empty;
                if (actionData.Count > 0)
                {
                    foreach (var actionDataKeyPair in actionData)
                    {
                        actionDataString +=string.Format("{0}={1}", actionDataKeyPair.Key, actionDataKeyPair.Value);
                    }
                }
                // An error state gets instance id 1 and a Warning entry, and any other state gets
                // id 0 and an Information entry.
                EventInstance myInstance = new EventInstance
                   (
                            currentState.IsError==true ? (long)1 : (long)0,
                            0,
                            currentState.IsError==true ? EventLogEntryType.Warning : EventLogEntryType.Information
                   );
                try
                {
                    // Each replacement string carries a ||field|| prefix so its value can be told
                    // apart in the entry text.
                    log.WriteEvent(myInstance,"||message||"+message,"||agentid||"+agentId, "||agenttype||"+agentType, "||eventid||"+ eventid.ToString(), "||actiondata||"+ actionDataString);
                }
                catch (Exception e)
                {
                    log4.Error(e); 
                }
            }
            catch (Exception e)
            {
                log4.Error(e);
            }
        }

    }
}
