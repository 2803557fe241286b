/*
 * Keeps one PowerShell instance for the whole process, reached through Instance, and runs commands
 * on it synchronously. The Nested class creates the single container, and its private constructor
 * builds the shell from the default initial session state. executeSimpleCommand wraps a bare
 * command name in a PSCommand and hands it to executeCommand, which runs it under lockObj so that
 * only one command runs at a time. Destroy disposes the shell and marks the state Destroyed, and
 * the next executeCommand call rebuilds the shell through Create, so callers can keep using
 * Instance after a Destroy.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;

namespace QuaneVex.Agents.Helpers.Windows.PowerShell
{
    public class PowerShellContainer
    {
        /// <summary>
        /// Container to execute PowerShell commands synchronously
        /// </summary>
        
        private System.Management.Automation.PowerShell shell;
        private PowerShellState state = PowerShellState.Unknown;


        /// <summary>
        /// Any object works as a monitor; this boxed value is the shared lock that keeps
        /// executeCommand and the dispose half of Destroy from running together.
        /// </summary>
        private object lockObj = false;

        private PowerShellContainer()
        {
            this.Create();
        }

        class Nested
        {
            internal static readonly PowerShellContainer instance = new PowerShellContainer();
        }

        public static PowerShellContainer Instance
        {
            get { return Nested.instance; }
        }

        private void Create()
        {
            InitialSessionState iss = InitialSessionState.CreateDefault();
            iss.AuthorizationManager = new AuthorizationManager("Microsoft.PowerShell");
            shell = System.Management.Automation.PowerShell.Create(iss);
            state = PowerShellState.Initialized;
        }

        public Collection<PSObject> executeSimpleCommand(string commandText)
        {
            PSCommand cmd = new PSCommand();
            // The whole text is taken as one command name, so parameters must be added to a
            // PSCommand that is passed to executeCommand.
            cmd.AddCommand(commandText);

            return executeCommand(cmd);
        }

        public Collection<PSObject> executeCommand(PSCommand command)
        {
            lock (lockObj)
            {
                if (this.state == PowerShellState.Destroyed)
                {
                    this.Create();
                }

                shell.Commands = command;

                // Invoke blocks until the pipeline ends, and other callers wait on the lock in the
                // meantime; if it throws, the lock is still released.
                return shell.Invoke();
            }
        }

        /// <summary>
        /// Stops a running command first, outside lockObj, so executeCommand returns; the shell is
        /// then disposed under lockObj.
        /// </summary>
        public void Destroy()
        {
            System.Management.Automation.PowerShell running = this.shell;
            if (running != null)
            {
                running.Stop();
            }
            lock (lockObj)
            {
                if (this.shell != null)
                {
                    this.shell.Stop();
                    this.shell.Dispose();
                    this.shell = null;
                    this.state = PowerShellState.Destroyed;
                }
            }
        }


    }
}
