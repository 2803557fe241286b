using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Database;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using QuaneVex.Interfaces;

namespace QuaneVex.Agent.Generics
{
    /// <summary>
    /// Base class of every agent plug-in. AgentFactory creates it and sets the identity fields; the
    /// container sets Parameter, the pause settings and calls restart(offset, interval). From then on
    /// a timer runs one check every Interval minutes, except inside the pause window: execute() and
    /// a non-null Result goes to ContainerLink.sendResult; an agent whose execute() gives null (the
    /// legacy ones, which override only action()) gets action() called instead, and reports through
    /// the Fire*Event methods.
    /// </summary>
    public abstract partial class GenericAgent : IAgent, IGenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(GenericAgent));

        /// <summary>Text of the exception that AgentFactory takes as "this agent has no shadows".</summary>
        public const string NotImplementedText = "The method or operation is not implemented.";

        private readonly object timerLock = new object();
        private Timer timer;
        private int running;
        private AgentvalueDB valueDb;

        #region identity and settings

        public string Guid { get; set; }
        public string AgentType { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public string CreateDate { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string ContainerId { get; set; }
        public IContainerLink ContainerLink { get; set; }
        public int UniqueNumber { get; set; }

        /// <summary>The agent's settings as the server sent them (key to value).</summary>
        public Dictionary<string, string> Parameter { get; set; } = new Dictionary<string, string>();

        /// <summary>Minutes between two checks, as set by the last restart.</summary>
        public int Interval { get; private set; }

        /// <summary>Daily pause: no check runs from PauseStart to PauseStop (time of day; may span midnight). Equal values mean no daily pause.</summary>
        public TimeSpan PauseStart { get; set; }
        public TimeSpan PauseStop { get; set; }

        /// <summary>
        /// More pause windows: each element is {"start":"HH:mm","stop":"HH:mm"} or the string "HH:mm-HH:mm".
        /// </summary>
        public JArray Pause { get; set; } = new JArray();

        public AgentState State { get; private set; } = AgentState.Initiated;

        #endregion

        #region events

        public event ExecuteFinishEventHandler<ExecuteEventArgs> ExecuteSuccessFinishEvent;
        public event ExecuteFinishEventHandler<ExecuteEventArgs> ExecuteFailedFinishEvent;
        public event ExecuteFinishEventHandler<ExecuteEventArgs> ExecuteForceFailedFinishEvent;

        public void FireExecuteSuccessEvent(object sender, ExecuteEventArgs args)
        {
            args.Error = false;
            args.ForceError = false;
            ExecuteSuccessFinishEvent?.Invoke(sender, args);
        }

        public void FireExecuteFailedEvent(object sender, ExecuteEventArgs args)
        {
            args.Error = true;
            args.ForceError = false;
            ExecuteFailedFinishEvent?.Invoke(sender, args);
        }

        public void FireExecuteForceFailedEvent(object sender, ExecuteEventArgs args)
        {
            args.Error = true;
            args.ForceError = true;
            ExecuteForceFailedFinishEvent?.Invoke(sender, args);
        }

        public int ExecuteCode(int code) => code;

        public int ExecuteCode(Enum code) => Convert.ToInt32(code, CultureInfo.InvariantCulture);

        #endregion

        #region overridables

        /// <summary>One check. The default gives null, which marks a legacy agent that works in action().</summary>
        public virtual Result execute() => null;

        /// <summary>Legacy check that reports through the Fire*Event methods.</summary>
        public virtual void action() { }

        public virtual List<AgentConfiguration> getConfigurations() => getConfigurations(new List<object>());

        public virtual List<AgentConfiguration> getConfigurations(List<object> virtualSettings)
        {
            throw new NotImplementedException(NotImplementedText);
        }

        /// <summary>NullRemoteData tells the container to fall back to getList.</summary>
        public virtual RemoteData getRemoteData(string information) => new NullRemoteData();

        public virtual RemoteData getRemoteData(string information, string messageId) => getRemoteData(information);

        public virtual string getList(string information)
        {
            throw new NotImplementedException(NotImplementedText);
        }

        public virtual string getList(string information, string messageId) => getList(information);

        #endregion

        #region parameters and helpers

        public bool isParameterEmpty(string key)
        {
            string value;
            return Parameter == null || key == null || !Parameter.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value);
        }

        public bool isAnyParameterEmpty(params string[] keys)
        {
            foreach (var key in keys)
            {
                if (isParameterEmpty(key))
                    return true;
            }
            return false;
        }

        /// <summary>One entry of a getList answer: {"key":..,"label":..}.</summary>
        public string keyLabelToJson(string key, string label)
        {
            return new JObject { ["key"] = key ?? string.Empty, ["label"] = label ?? string.Empty }.ToString(Formatting.None);
        }

        /// <summary>Per-agent key/value store: the agent class's table in Agentsvalue.db, rows of this Guid.</summary>
        private AgentvalueDB ValueDb
        {
            get
            {
                if (valueDb == null)
                    valueDb = new AgentvalueDB(GetType().Name) { Guid = Guid };
                return valueDb;
            }
        }

        public bool saveInDB(string key, string value) => ValueDb.saveInDB(key, value);

        public string readDbColumn(string key) => ValueDb.readDbColumn(key);

        public bool deleteInDB(string key) => ValueDb.deleteInDB(key);

        #endregion

        #region schedule

        /// <summary>Restarts the schedule with the current interval, at once.</summary>
        public void restart(int interval) => restart(0, interval);

        /// <summary>
        /// (Re)starts the schedule: the first check after offset milliseconds, then one every
        /// interval minutes (at least one).
        /// </summary>
        public void restart(int offset, int interval)
        {
            lock (timerLock)
            {
                timer?.Dispose();
                Interval = interval;
                var period = TimeSpan.FromMinutes(Math.Max(1, interval));
                timer = new Timer(_ => tick(), null, TimeSpan.FromMilliseconds(Math.Max(0, offset)), period);
                State = AgentState.runningInterval;
            }
            log4.DebugFormat("agent {0} ({1}) scheduled every {2} min, first in {3} ms", Name, Guid, interval, offset);
        }

        public void stop()
        {
            lock (timerLock)
            {
                timer?.Dispose();
                timer = null;
                State = AgentState.Stopped;
            }
        }

        /// <summary>True when the given local time lies in the daily pause or one of the Pause windows.</summary>
        public bool isPaused(DateTime now)
        {
            var t = now.TimeOfDay;
            if (inWindow(t, PauseStart, PauseStop))
                return true;
            if (Pause == null)
                return false;
            foreach (var entry in Pause)
            {
                string start = null, stop = null;
                if (entry is JObject o)
                {
                    start = (string)o["start"];
                    stop = (string)o["stop"];
                }
                else if (entry.Type == JTokenType.String)
                {
                    var parts = ((string)entry).Split('-');
                    if (parts.Length == 2) { start = parts[0]; stop = parts[1]; }
                }
                TimeSpan s, e;
                if (TimeSpan.TryParse(start?.Trim(), CultureInfo.InvariantCulture, out s)
                    && TimeSpan.TryParse(stop?.Trim(), CultureInfo.InvariantCulture, out e)
                    && inWindow(t, s, e))
                    return true;
            }
            return false;
        }

        private static bool inWindow(TimeSpan t, TimeSpan start, TimeSpan stop)
        {
            if (start == stop)
                return false;
            return start < stop ? t >= start && t < stop : t >= start || t < stop;
        }

        /// <summary>
        /// One scheduled run. Skipped inside a pause window and while the previous run still works.
        /// Returns the Result that was sent, or null.
        /// </summary>
        public Result tick()
        {
            if (isPaused(DateTime.Now))
            {
                log4.DebugFormat("agent {0} paused", Name);
                return null;
            }
            if (Interlocked.Exchange(ref running, 1) == 1)
                return null;
            try
            {
                var result = execute();
                if (result != null)
                {
                    if (string.IsNullOrEmpty(result.AgentId))
                        result.AgentId = Guid;
                    ContainerLink?.sendResult(result);
                }
                else
                {
                    action();
                }
                return result;
            }
            catch (Exception e)
            {
                log4.Error("agent " + Name + " (" + Guid + ") failed", e);
                return null;
            }
            finally
            {
                Interlocked.Exchange(ref running, 0);
            }
        }

        #endregion
    }
}
