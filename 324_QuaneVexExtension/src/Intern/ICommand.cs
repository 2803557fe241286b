using QuaneVex.Extension.Command;
using QuaneVex.Extension.Notifications;
using System;

namespace QuaneVex.Extension.Intern
{
    /// <summary>
    /// Default is OK, so an uninitialised EnqueueState reads as accepted rather than
    /// ALREADY_EXECUTED.
    /// </summary>
    internal enum EnqueueState
    {
        /// <summary>
        /// ALREADY_EXECUTED must stay distinct from OK so callers can tell a refused duplicate from
        /// a new queue entry.
        /// </summary>
        OK,
        ALREADY_EXECUTED
    }

    /// <summary>
    /// Common interface for command classes to store object specific logic.
    /// </summary>
    internal interface ICommand
    {
        /// <summary>
        /// Event called when a notification is raised due to a failure within a job handler.
        /// </summary>
        event EventHandler<Notification> Notification;

        /// <summary>
        /// State of this command. Includes building it up and executing it.
        /// </summary>
        CommandState State { get; set; }

        /// <summary>
        /// Executes the logic defined in the command classes.
        /// </summary>
        /// <returns>Success of the execution</returns>
        bool Execute();
    }
}
