using System;

namespace QuaneVex.DataTypes.Xception
{
    /// <summary>
    /// Error that reaches the service's top level. ForceServiceRestart asks the service to restart
    /// itself instead of carrying on (read by 212 MasterServerService's unhandled-exception handler;
    /// thrown by 314 PushCommunicator and 319 UpdateTask).
    /// </summary>
    [Serializable]
    public class MainException : Exception
    {
        public bool ForceServiceRestart { get; private set; }

        public MainException(string message, bool forceServiceRestart = false)
            : base(message)
        {
            ForceServiceRestart = forceServiceRestart;
        }
    }
}
