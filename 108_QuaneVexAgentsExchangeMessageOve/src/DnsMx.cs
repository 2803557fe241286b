using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace QuaneVex.Agents.ExchangeMessageOverviewAgent
{
    /// <summary>
    /// MX records of a domain through the Windows resolver (DnsQuery in dnsapi.dll).
    /// </summary>
    internal static class DnsMx
    {
        private const short DNS_TYPE_MX = 0x000f;
        private const int DNS_QUERY_BYPASS_CACHE = 0x00000008;
        private const int DNS_FREE_RECORD_LIST = 1;

        [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int DnsQuery(string name, short type, int options, IntPtr servers, ref IntPtr results, IntPtr reserved);

        [DllImport("dnsapi.dll")]
        private static extern void DnsRecordListFree(IntPtr records, int freeType);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MXRecord
        {
            public IntPtr pNext;
            public string pName;
            public short wType;
            public short wDataLength;
            public int flags;
            public int dwTtl;
            public int dwReserved;
            public IntPtr pNameExchange;
            public short wPreference;
            public short Pad;
        }

        /// <summary>
        /// Host names of the domain's mail exchangers; throws Win32Exception when the query fails.
        /// </summary>
        public static List<string> GetMXRecords(string domain)
        {
            IntPtr records = IntPtr.Zero;
            int error = DnsQuery(domain, DNS_TYPE_MX, DNS_QUERY_BYPASS_CACHE, IntPtr.Zero, ref records, IntPtr.Zero);
            if (error != 0)
                throw new Win32Exception(error);

            List<string> result = new List<string>();
            try
            {
                for (IntPtr next = records; next != IntPtr.Zero; )
                {
                    MXRecord record = (MXRecord)Marshal.PtrToStructure(next, typeof(MXRecord));
                    if (record.wType == DNS_TYPE_MX)
                        result.Add(Marshal.PtrToStringUni(record.pNameExchange));
                    next = record.pNext;
                }
            }
            finally
            {
                DnsRecordListFree(records, DNS_FREE_RECORD_LIST);
            }
            return result;
        }
    }
}
