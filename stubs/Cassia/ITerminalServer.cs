// Stand-in for Cassia.ITerminalServer (Cassia 2.x): the local server, Open and GetSessions. As in
// Cassia, the sessions come from the Windows Terminal Services API (wtsapi32: WTSEnumerateSessions,
// WTSQuerySessionInformation) on WTS_CURRENT_SERVER_HANDLE. Where wtsapi32 does not exist (Mono on
// Linux) GetSessions throws, as Cassia does when the API fails.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Cassia
{
    public interface ITerminalServer : IDisposable
    {
        void Open();
        IList<ITerminalServicesSession> GetSessions();
    }

    internal class TerminalServer : ITerminalServer
    {
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        private const int WTSUserName = 5;
        private const int WTSDomainName = 7;
        private const int WTSClientProtocolType = 16;
        private const int WTSSessionInfo = 24;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;
            public string pWinStationName;
            public int State;
        }

        // WTSINFOW: state, session id, traffic counters, names, then the times as FILETIMEs.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTSINFO
        {
            public int State;
            public int SessionId;
            public int IncomingBytes;
            public int OutgoingBytes;
            public int IncomingFrames;
            public int OutgoingFrames;
            public int IncomingCompressedBytes;
            public int OutgoingCompressedBytes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string WinStationName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string Domain;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
            public long ConnectTime;
            public long DisconnectTime;
            public long LastInputTime;
            public long LogonTime;
            public long CurrentTime;
        }

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version,
            out IntPtr ppSessionInfo, out int count);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int infoClass,
            out IntPtr ppBuffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        public void Open()
        {
            // The local server needs no handle of its own.
        }

        public IList<ITerminalServicesSession> GetSessions()
        {
            List<ITerminalServicesSession> sessions = new List<ITerminalServicesSession>();
            IntPtr buffer;
            int count;
            if (!WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, out buffer, out count))
            {
                throw new Win32Exception();
            }
            try
            {
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    WTS_SESSION_INFO info = (WTS_SESSION_INFO)Marshal.PtrToStructure(
                        new IntPtr(buffer.ToInt64() + i * size), typeof(WTS_SESSION_INFO));
                    sessions.Add(querySession(info.SessionID, (ConnectionState)info.State));
                }
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
            return sessions;
        }

        private static TerminalServicesSession querySession(int sessionId, ConnectionState state)
        {
            TerminalServicesSession session = new TerminalServicesSession();
            session.ConnectionState = state;
            session.UserName = queryString(sessionId, WTSUserName);
            session.DomainName = queryString(sessionId, WTSDomainName);

            IntPtr buffer;
            int bytes;
            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId, WTSClientProtocolType, out buffer, out bytes))
            {
                session.ClientProtocolType = (ClientProtocolType)Marshal.ReadInt16(buffer);
                WTSFreeMemory(buffer);
            }

            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId, WTSSessionInfo, out buffer, out bytes))
            {
                WTSINFO info = (WTSINFO)Marshal.PtrToStructure(buffer, typeof(WTSINFO));
                WTSFreeMemory(buffer);
                session.LoginTime = fromFileTime(info.LogonTime);
                session.LastInputTime = fromFileTime(info.LastInputTime);
                DateTime? now = fromFileTime(info.CurrentTime);
                DateTime? since = state == ConnectionState.Disconnected ? fromFileTime(info.DisconnectTime) : session.LastInputTime;
                session.IdleTime = now.HasValue && since.HasValue ? now.Value - since.Value : TimeSpan.Zero;
            }
            return session;
        }

        private static string queryString(int sessionId, int infoClass)
        {
            IntPtr buffer;
            int bytes;
            if (!WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId, infoClass, out buffer, out bytes))
            {
                return string.Empty;
            }
            try
            {
                return Marshal.PtrToStringUni(buffer) ?? string.Empty;
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        private static DateTime? fromFileTime(long fileTime)
        {
            if (fileTime == 0)
            {
                return null;
            }
            return DateTime.FromFileTime(fileTime);
        }

        public void Dispose()
        {
        }
    }
}
