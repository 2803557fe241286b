using System;
using System.Management;

namespace QuaneVex.Agent.Common.WMI
{
    /// <summary>
    /// WMI queries against one namespace (root\&lt;name&gt;) of a host. Windows only: under Mono,
    /// System.Management throws, and callers catch that like any WMI failure.
    /// </summary>
    public class WMI : IDisposable
    {
        private readonly ManagementScope scope;

        public WMI(string wmiNamespace) : this("localhost", wmiNamespace) { }

        public WMI(string host, string wmiNamespace)
        {
            scope = new ManagementScope(@"\\" + (string.IsNullOrEmpty(host) ? "localhost" : host) + @"\root\" + wmiNamespace);
        }

        public ManagementObjectCollection query(string wql)
        {
            scope.Connect();
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
                return searcher.Get();
        }

        public void Dispose() { }
    }
}
