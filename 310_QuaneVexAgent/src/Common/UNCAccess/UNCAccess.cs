using System;
using System.Runtime.InteropServices;

namespace QuaneVex.Agent.Common.UNCAccess
{
    /// <summary>
    /// Logs on to a UNC path with given credentials (WNetAddConnection2 on that path). LastError
    /// holds the Win32 code of the last login (0 = success; 53 bad network path, 1219 already
    /// connected with other credentials, 1326 bad user name or password). Windows only: elsewhere
    /// the call into mpr.dll throws.
    /// </summary>
    public class UNCAccess
    {
        public int LastError { get; private set; }

        public static bool isUNCPath(string path)
        {
            return !string.IsNullOrEmpty(path) && (path.StartsWith(@"\\") || path.StartsWith("//")) && path.Length > 2;
        }

        public bool login(string uncPath, string user, string domain, string password)
        {
            var resource = new NetResource { dwType = 1 /* RESOURCETYPE_DISK */, lpRemoteName = uncPath.TrimEnd('\\', '/') };
            LastError = WNetAddConnection2(resource, password, string.IsNullOrEmpty(domain) ? user : domain + @"\" + user, 0);
            return LastError == 0;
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
    }
}
