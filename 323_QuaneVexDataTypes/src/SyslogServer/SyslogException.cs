using System;

namespace QuaneVex.DataTypes.SyslogServer
{
    /// <summary>
    /// Thrown by the syslog server (339) when it could not start or could not filter its
    /// database; Reason says which. Agents reading syslog messages (392) catch it and retry.
    /// </summary>
    [Serializable]
    public class SyslogException : Exception
    {
        public ErrorReason Reason { get; private set; }

        public SyslogException(ErrorReason reason, string message)
            : base(message)
        {
            Reason = reason;
        }

        public SyslogException(ErrorReason reason, string message, Exception innerException)
            : base(message, innerException)
        {
            Reason = reason;
        }
    }
}
