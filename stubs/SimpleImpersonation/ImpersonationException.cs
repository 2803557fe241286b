// Stand-in for SimpleImpersonation.ImpersonationException (SimpleImpersonation v2/v3): thrown
// when the logon fails; a Win32Exception carrying the Windows error code. Caught by 181 and 361.
using System;
using System.ComponentModel;

namespace SimpleImpersonation
{
    public class ImpersonationException : Win32Exception
    {
        public ImpersonationException(Win32Exception win32Exception)
            : base(win32Exception.NativeErrorCode, win32Exception.Message)
        {
        }

        public ImpersonationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
