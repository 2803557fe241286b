/*
 * Implements ISystemCallsProxy by passing directory and file operations straight through to
 * System.IO, so code that depends on the interface can be given another implementation.
 */
using System.IO;
using System.Security.Principal;
using Solrovio.WELRATO.UtilityClasses;

namespace Solrovio.WELRATO
{
    public class SystemCallsProxy : ISystemCallsProxy
    {
        public string[] Directory_GetDirectories(string path, string searchPattern) => Directory.GetDirectories(path, searchPattern);
        public bool Directory_Exists(string path) => Directory.Exists(path);
        public string[] Directory_GetFiles(string path, string searchPattern, SearchOption searchOption) => Directory.GetFiles(path, searchPattern, searchOption);
        public void Directory_Delete(string path, bool recursive) => Directory.Delete(path, recursive);
        public DirectoryInfo Directory_CreateDirectory(string path) => Directory.CreateDirectory(path);

        public bool File_Exists(string path) => File.Exists(path);
        /// <summary>
        /// The emptiness check goes through FileUtils rather than System.IO.
        /// </summary>
        public bool File_IsEmpty(string path) => FileUtils.IsFileEmpty(path);
        public void File_Delete(string path) => File.Delete(path);
        public void File_Move(string path, string dest) => File.Move(path, dest);

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role;
        /// under UAC, a non-elevated process of an admin user reports false.
        /// </summary>
        public bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);

            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Delegates to the BSTOL reboot checker, passing false.
        /// </summary>
        public bool IsRebootRequired()
        {
            return BSTOL.RebootRequiredChecker.Check(false);
        }
    }
}
