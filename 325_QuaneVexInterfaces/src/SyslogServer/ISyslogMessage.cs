using System;

namespace QuaneVex.Interfaces.SyslogServer
{
    /// <summary>
    /// Representing a single syslog message of UDP.
    /// </summary>
    public interface ISyslogMessage
    {
        /// <summary>
        /// The actual message.
        /// </summary>
        string Message { get; }
        /// <summary>
        /// The prio of the message.
        /// </summary>
        int Priority { get; }
        /// <summary>
        /// The severity of the message.
        /// </summary>
        int Severity { get; }
        /// <summary>
        /// The facility of the message.
        /// </summary>
        int Facility { get; }
        /// <summary>
        /// The sender of the message.
        /// </summary>
        string Source { get; }
        /// <summary>
        /// DateTime to a message.
        /// </summary>
        DateTime Date { get; }
        /// <summary>
        /// The source name.
        /// </summary>
        string SourceName { get; }

        /// <summary>
        /// The complete syslog message.
        /// </summary>
        string CompleteSyslog { get; }

        /// <summary>
        /// String representation
        /// </summary>
        string ToString();
    }
}
