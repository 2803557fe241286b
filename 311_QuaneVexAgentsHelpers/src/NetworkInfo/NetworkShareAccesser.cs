using System;
using System.Runtime.InteropServices;

namespace QuaneVex.Agents.Helpers.NetworkInfo
{
    /// <summary>
    /// Opens a connection to a UNC share with given credentials (WNetAddConnection2) and closes it
    /// on Dispose. LastError holds the Win32 code of the connect (0 = success; 1219 = already
    /// connected with other credentials). Windows only: elsewhere the call into mpr.dll throws.
    /// </summary>
    public class NetworkShareAccesser : IDisposable
    {
        private readonly string remoteName;

        public int LastError { get; private set; }

        public static bool isUNCPath(string path)
        {
            return !string.IsNullOrEmpty(path) && (path.StartsWith(@"\\") || path.StartsWith("//")) && path.Length > 2;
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
            return new NetworkShareAccesser(computerName, string.IsNullOrEmpty(domain) ? userName : domain + @"\" + userName, password);
        }

        private NetworkShareAccesser(string computerName, string user, string password)
        {
            remoteName = @"\\" + computerName;
            var resource = new NetResource { dwType = 1 /* RESOURCETYPE_DISK */, lpRemoteName = remoteName };
            LastError = WNetAddConnection2(resource, password, user, 0);
        }

        public void Dispose()
        {
            try { WNetCancelConnection2(remoteName, 0, true); } catch (Exception) { }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NetResource
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);
    }
}
