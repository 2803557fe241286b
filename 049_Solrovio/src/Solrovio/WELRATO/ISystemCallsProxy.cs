/*
 * Puts directory and file operations, plus the administrator and pending-reboot checks, behind one
 * interface, so a class such as CommandLineValidator can receive any implementation through its
 * constructor.
 */
namespace Solrovio.WELRATO
{
    using System.IO;

    public interface ISystemCallsProxy
    {
        string[] Directory_GetDirectories(string path, string searchPattern);
        bool Directory_Exists(string path);
        string[] Directory_GetFiles(string path, string searchPattern, SearchOption searchOption);
        void Directory_Delete(string path, bool recursive);
        DirectoryInfo Directory_CreateDirectory(string path);
        bool File_Exists(string path);
        bool File_IsEmpty(string path);
        void File_Delete(string path);
        void File_Move(string path, string dest);
        bool IsAdministrator();
        bool IsRebootRequired();
    }
}
