using System.Management.Automation;
using System.Security;

namespace QuaneVex.Powershell.Console
{
    /// <summary>
    /// a simple interface for a powershell runspace
    /// </summary>
    public interface IPowershellExecutor
    {
        /// <summary>
        /// execute powershell command
        /// </summary>
        /// <param name="cmd">command to execute</param>
        /// <param name="input">input to the pipe - null means don't use</param>
        void executeCommand(string cmd, object input);

        /// <summary>
        /// create a powershell runspace and impersonate
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        void createRunspace(string username, SecureString password);

        /// <summary>
        /// create a powershell runspace without impersonation - simple execute commands as the service user who runs the dotnet core application
        /// </summary>
        void createRunspace();

        /// <summary>
        /// create a runspace with entraID authentication
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="tenantId"></param>
        /// <param name="clientSecret"></param>
        void createRunspaceWithEntraId(string clientId, string tenantId, string clientSecret);

        /// <summary>
        /// returns if a command exists and arguments - wrapper around powershell CommandCompletion
        /// </summary>
        /// <param name="input"></param>
        /// <param name="cursorPos"></param>
        /// <returns></returns>
        CommandCompletion tabCompletion(string input, int cursorPos);

        /// <summary>
        /// exit the powershell runspace
        /// </summary>
        void exit();

        /// <summary>
        /// the current working directory of the runspace. Only available if <see cref="IPowershellExecutor.createRunspace()"/> or <see cref="IPowershellExecutor.createRunspace(string, SecureString)"/> was called before.
        /// </summary>
        string CurrentPath { get; }
    }
}
