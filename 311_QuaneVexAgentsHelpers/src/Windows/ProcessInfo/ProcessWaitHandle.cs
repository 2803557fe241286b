/*
 * Wraps a process handle as a WaitHandle, so callers can wait on the process with the usual wait
 * methods.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.Security.Permissions;

namespace QuaneVex.Agents.Helpers.Windows.ProcessInfo
{
    public class ProcessWaitHandle : WaitHandle
    {
        public ProcessWaitHandle(IntPtr processHandle)
        {
            SafeWaitHandle waitHandle = null;

            // Duplicates the handle with the same access; the caller keeps its own handle, and the
            // copy belongs to this WaitHandle. A failure throws, based on the last Win32 error.
            bool succeeded = NativeMethods.DuplicateHandle(new HandleRef(this, NativeMethods.GetCurrentProcess()),
                processHandle, new HandleRef(this, NativeMethods.GetCurrentProcess()), out waitHandle, 0, false,
                NativeMethods.DUPLICATE_SAME_ACCESS);

            if (!succeeded)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            this.SafeWaitHandle = waitHandle;
        }
    }

}
