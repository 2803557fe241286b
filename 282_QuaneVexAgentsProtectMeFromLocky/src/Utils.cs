using System;
using System.Runtime.InteropServices;

namespace QuaneVex.Agents.ProtectMeFromLockyAgent
{
    /// <summary>
    /// Win32 calls that make Windows take up a changed AppLocker policy at once: the group policy
    /// refresh (userenv RefreshPolicyEx) and the broadcasts that tell Explorer and the other
    /// top-level windows that settings and file associations changed.
    /// </summary>
    public static class Utils
    {
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        public const int WM_SETTINGCHANGE = 0x001A;

        public enum RefreshOptions
        {
            RP_FORCE = 1
        }

        [DllImport("userenv.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RefreshPolicyEx([MarshalAs(UnmanagedType.Bool)] bool bMachine, RefreshOptions dwOptions);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(HChangeNotifyEventID wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

        [DllImport("user32.dll", EntryPoint = "SendNotifyMessage", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SendNotifyMessageNative(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", SetLastError = true)]
        private static extern IntPtr SendMessageTimeoutNative(IntPtr hWnd, int Msg, UIntPtr wParam, IntPtr lParam, int fuFlags, int uTimeout, out UIntPtr lpdwResult);

        public static bool SendNotifyMessage(int hWnd, int Msg, int wParam, int lParam)
        {
            return SendNotifyMessageNative(new IntPtr(hWnd), Msg, new IntPtr(wParam), new IntPtr(lParam));
        }

        public static IntPtr SendMessageTimeout(IntPtr hWnd, int Msg, UIntPtr wParam, int lParam, int fuFlags, int uTimeout, out UIntPtr lpdwResult)
        {
            return SendMessageTimeoutNative(hWnd, Msg, wParam, new IntPtr(lParam), fuFlags, uTimeout, out lpdwResult);
        }
    }

    /// <summary>Shell change events for SHChangeNotify (shlobj.h SHCNE_*).</summary>
    public enum HChangeNotifyEventID
    {
        SHCNE_ASSOCCHANGED = 0x08000000,
        SHCNE_GLOBALEVENTS = 0x0C0581E0
    }
}
