using System;

namespace QuaneVex.Extension.Notifications
{
    /// <summary>
    /// Something a command reports to whoever drives the management (queued, then popped by the
    /// agent). ToString() gives the text shown to the user.
    /// </summary>
    public abstract class Notification : EventArgs
    {
    }

    /// <summary>A plain text message.</summary>
    public class TextNotification : Notification
    {
        public string Text { get; }

        public TextNotification(string text) { Text = text; }

        public override string ToString() => Text;
    }

    /// <summary>A failure of the given kind.</summary>
    public class ErrorNotification : Notification
    {
        public ErrorType ErrorType { get; }
        public string Message { get; set; }

        public ErrorNotification(ErrorType errorType, string message)
        {
            ErrorType = errorType;
            Message = message;
        }

        public override string ToString() => string.Format("Error ({0}): {1}", ErrorType, Message);
    }

    /// <summary>How an Avira installation ended, with the setup's exit code.</summary>
    public class InstallationError : ErrorNotification
    {
        public InstallationState State { get; }
        public int ExitCode { get; }

        public InstallationError(InstallationState state, int exitCode)
            : base(ErrorType.InstallationError, string.Format("Installation: {0} (exit code {1})", state, exitCode))
        {
            State = state;
            ExitCode = exitCode;
        }
    }
}
