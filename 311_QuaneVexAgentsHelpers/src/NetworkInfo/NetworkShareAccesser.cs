using System;
using System.Runtime.InteropServices;
using QuaneVex.Agent.Common.UNCAccess;

namespace QuaneVex.Agents.Helpers.NetworkInfo
{
    /// <summary>
    /// Opens a connection to a UNC share with given credentials (UNCAccess.login) and closes it
    /// on Dispose. LastError holds the Win32 code of the connect (0 = success; 1219 = already
    /// connected with other credentials). Windows only: elsewhere the call into mpr.dll throws.
    /// </summary>
    public class NetworkShareAccesser : IDisposable
    {
        private readonly string remoteName;

        public int LastError { get; private set; }

        public static bool isUNCPath(string path)
        {
            return UNCAccess.isUNCPath(path);
        }

        /// <summary>"\\server\share\dir" gives "server".</summary>
        public static string getComputerFromUNCPath(string path)
        {
            var rest = path.Substring(2);
            var end = rest.IndexOfAny(new[] { '\\', '/' });
            return end < 0 ? rest : rest.Substring(0, end);
        }

        public static NetworkShareAccesser Access(string computerName, string domain, string userName, string password)
        {
            return new NetworkShareAccesser(computerName, domain, userName, password);
        }

        private NetworkShareAccesser(string computerName, string domain, string userName, string password)
        {
            remoteName = @"\\" + computerName;
            var access = new UNCAccess();
            access.login(remoteName, userName, domain, password);
            LastError = access.LastError;
        }

        public void Dispose()
        {
            try { WNetCancelConnection2(remoteName, 0, true); } catch (Exception) { }
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);
    }
}
