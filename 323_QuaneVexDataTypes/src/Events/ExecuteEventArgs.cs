using System;
using System.Linq;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.DataTypes.Events
{
    /// <summary>
    /// eventargs including the results of a measurement which are returned to by an event after a measurment has been done. 
    /// </summary>
    public class ExecuteEventArgs : EventArgs
    {
        /// <summary>
        /// Every constructor chains to the full one, which assigns errorCode, so an instance never
        /// keeps this -1 after construction.
        /// </summary>
        private int errorCode = -1;

        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="errorCode">error code of result</param>
        /// <param name="agentId">the id of the agent</param>
        /// <param name="message">a message concernig the result eg. a comment from powershell or error message</param>
        /// <param name="time">the time the execveution need in millisceonds. If missing, this is 0.</param>
        /// <param name="measurementValue">the measurement values</param>
        /// <param name="result">the measurment result</param>
        public ExecuteEventArgs(int errorCode, string agentId, string message, long time, MeasurementValues measurementValue, Result result)
        {
            // The shorter overloads fill omitted values with null, and time with 0. A bare null
            // for the fourth argument is ambiguous between the MeasurementValues and Result
            // overloads, so callers must cast it. The same holds for a null third argument between
            // string and Result.
            this.errorCode = errorCode;
            this.agentId = agentId;
            this.message = message;
            this.time = time;
            this.measurementValue = measurementValue;
            // result is stored only here; it is read back through Result, and nothing in this
            // class lets it be replaced.
            this.result = result;
        }

        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="errorCode">Error code of result.</param>
        /// <param name="agentId">the id of the agent</param>
        /// <param name="message">a message concernig the result eg. a comment from powershell or error message</param>
        /// <param name="measurementValue">the measurement values</param>
        public ExecuteEventArgs(int errorCode, string agentId, string message, MeasurementValues measurementValue)
            : this(errorCode, agentId, message, 0, measurementValue, null)
        {
        }

        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="errorCode">Error code of result.</param>
        /// <param name="agentId">the id of the agent</param>
        /// <param name="message">a message concernig the result eg. a comment from powershell or error message</param>
        /// <param name="time">the time the execveution need in millisceonds. If missing, this is 0.</param>
        public ExecuteEventArgs(int errorCode, string agentId, string message, long time)
            : this(errorCode, agentId, message, time, null, null)
        {
        }

        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="errorCode">Error code of result.</param>
        /// <param name="agentId">the id of the agent</param>
        /// <param name="message">a message concernig the result eg. a comment from powershell or error message</param>
        public ExecuteEventArgs(int errorCode, string agentId, string message)
            : this(errorCode, agentId, message, 0, null, null)
        {
        }

        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="errorCode">Error code of result.</param>
        /// <param name="agentId">the id of the agent</param>
        /// <param name="time">the time the execveution need in millisceonds. If missing, this is 0.</param>
        public ExecuteEventArgs(int errorCode, string agentId, long time)
            : this(errorCode, agentId, null, time, null, null)
        {
        }

        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="errorCode">Error code of result.</param>
        /// <param name="agentId">the id of the agent</param>
        public ExecuteEventArgs(int errorCode, string agentId)
            : this(errorCode, agentId, null, 0, null, null)
        {
        }

        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="errorCode">Error code of result.</param>
        /// <param name="agentId">the id of the agent</param>
        /// <param name="message">a message concernig the result eg. a comment from powershell or error message</param>
        /// <param name="measurementValue">the measurement values</param>
        /// <param name="result">the measurment result</param>
        public ExecuteEventArgs(int errorCode, string agentId, string message, MeasurementValues measurementValue,
                                Result result)
            : this(errorCode, agentId, message, 0, measurementValue, result)
        {
        }

        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="errorCode">Error code of result.</param>
        /// <param name="agentId">the id of the agent</param>
        /// <param name="message">a message concernig the result eg. a comment from powershell or error message</param>
        /// <param name="time">the time the execveution need in millisceonds. If missing, this is 0.</param>
        /// <param name="result">the measurment result</param>
        public ExecuteEventArgs(int errorCode, string agentId, string message, long time, Result result)
            : this(errorCode, agentId, message, time, null, result)
        {
        }

        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="errorCode">Error code of result.</param>
        /// <param name="agentId">the id of the agent</param>
        /// <param name="message">a message concernig the result eg. a comment from powershell or error message</param>
        /// <param name="result">the measurment result</param>
        public ExecuteEventArgs(int errorCode, string agentId, string message, Result result)
            : this(errorCode, agentId, message, 0, null, result)
        {
        }

        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="errorCode">Error code of result.</param>
        /// <param name="agentId">the id of the agent</param>
        /// <param name="time">the time the execveution need in millisceonds. If missing, this is 0.</param>
        /// <param name="result">the measurment result</param>
        public ExecuteEventArgs(int errorCode, string agentId, long time, Result result)
            : this(errorCode, agentId, null, time, null, result)
        {
        }

        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="errorCode">Error code of result.</param>
        /// <param name="agentId">the id of the agent</param>
        /// <param name="result">the measurment result</param>
        public ExecuteEventArgs(int errorCode, string agentId, Result result)
            : this(errorCode, agentId, null, 0, null, result)
        {
        }

        /// <summary>
        /// Für Powershell
        /// </summary>
        public string Message
        {
            // Null when the instance was built through an overload without a message.
            get { return message; }
            set { message = value; }
        }

        /// <summary>
        /// Time has no setter, so it stays at the value given at construction, or 0 when omitted.
        /// </summary>
        public long Time
        {
            get { return time; }
        }

        /// <summary>
        /// Für Powershell
        /// </summary>
        public bool Error
        {
            // No constructor sets error or forceError; both start false and change only through
            // their setters.
            get { return error; }
            set { error = value; }
        }

        /// <summary>
        /// Für Powershell
        /// </summary>
        public bool ForceError
        {
            get { return forceError; }
            set { forceError = value; }
        }

        /// <summary>
        /// Für Powershell
        /// </summary>
        public string AgentId
        {
            get { return agentId; }
            set { agentId = value; }
        }

        /// <summary>
        /// Für Powershell
        /// </summary>
        public MeasurementValues MeasurementValue
        {
            // Null unless an overload taking measurement values was used, so readers must check
            // for null.
            get { return measurementValue; }
            set { measurementValue = value; }
        }

        /// <summary>
        /// Für Powershell
        /// </summary>
        public int ErrorCode
        {
            // ErrorCode can be changed after construction, so a handler may overwrite the code the
            // sender set.
            get { return errorCode; }
            set { errorCode = value; }
        }

        /// <summary>
        /// The measurement result, or null when an overload without a result was used.
        /// </summary>
        public Result Result
        {
            get { return result; }
        }

        private string agentId;
        private string message;
        private long time;
        private bool error;
        private bool forceError;
        private MeasurementValues measurementValue;
        private Result result = null;
    }
}
