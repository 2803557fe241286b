/*
 * Static Win32 and WMI helpers for process data. getProcesses walks a Toolhelp process snapshot
 * and returns a SimpleProcess with the ID and executable name of each entry. getOwner reads the
 * account that owns a process token. setSEDebugPrivlegde enables SeDebugPrivilege on the current
 * process token and reports each step on the console. The two working-set readers query either WMI
 * or a performance counter for a single process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Management;
using QuaneVex.Agent.Common.WMI;

namespace QuaneVex.Agents.Helpers.Windows.ProcessInfo
{
    public class ProcessHelper
    {
        public static string getOwner(int id)
        {
            IntPtr processTokenReadH = IntPtr.Zero;
            // GetProcessById lies outside the try, so an ID with no running process throws to the
            // caller instead of giving Unknown.
            System.Diagnostics.Process targetedProcess = System.Diagnostics.Process.GetProcessById(id);
            uint tokenQuery = (uint)NativeMethods.TOKEN_QUERY;

            string ownerName = "Unknown";

            // Any failure inside, such as being denied the process handle or its token, leaves the
            // name as Unknown.
            try
            {
                NativeMethods.OpenProcessToken(targetedProcess.Handle, tokenQuery, out processTokenReadH);
                System.Security.Principal.WindowsIdentity owner = new System.Security.Principal.WindowsIdentity(processTokenReadH);
                ownerName = owner.Name;
                
            }
            catch (Exception)
            {
            }
            finally
            {
                if (processTokenReadH != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(processTokenReadH);
                }
            }
            return ownerName;
        }

        public static void setSEDebugPrivlegde()
        {
            IntPtr tokenHandle;

            NativeMethods.LUID luid;
            NativeMethods.TokenPrivileges tokenPriv = new NativeMethods.TokenPrivileges();

            // The token needs adjust rights to change privileges and query rights for the lookup;
            // if the open fails, no handle is held, so nothing is closed.
            if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), NativeMethods.TOKEN_ADJUST_PRIVILEGES | NativeMethods.TOKEN_QUERY, out tokenHandle))
            {
                Console.WriteLine("OpenProcessToken() failed, error = {0} . SeDebugPrivilege is not available", Marshal.GetLastWin32Error());
                return;

            }
            else
            {
                Console.WriteLine("OpenProcessToken() successfully");
            }

            if (!NativeMethods.LookupPrivilegeValue(null, "SeDebugPrivilege", out luid))
            {
                Console.WriteLine("LookupPrivilegeValue() failed, error = {0} .SeDebugPrivilege is not available", Marshal.GetLastWin32Error());
                NativeMethods.CloseHandle(tokenHandle);
                return;
            }
            else
            {
                Console.WriteLine("LookupPrivilegeValue() successfully");
            }

            // Exactly one privilege entry is passed, and it is marked enabled.
            tokenPriv.PrivilegeCount = 1;
            tokenPriv.Luid = luid;
            tokenPriv.Attributes = NativeMethods.SE_PRIVILEGE_ENABLED;

            if (!NativeMethods.AdjustTokenPrivileges(new HandleRef(null, tokenHandle), false, tokenPriv, 0, IntPtr.Zero, IntPtr.Zero))
            {
                Console.WriteLine("LookupPrivilegeValue() failed, error = {0} .SeDebugPrivilege is not available", Marshal.GetLastWin32Error());
            }
            else
            {
                Console.WriteLine("SeDebugPrivilege is now available");
            }
            // Closed after either outcome of AdjustTokenPrivileges; the lookup failure path above
            // closes it on its own.
            NativeMethods.CloseHandle(tokenHandle);
        }

        public static List<SimpleProcess> getProcesses()
        {
            List<SimpleProcess> res = new List<SimpleProcess>();
            IntPtr handleSpNapShot = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
            if (handleSpNapShot == System.IntPtr.Zero)
                return new List<SimpleProcess>(); ;

            NativeMethods.PROCESSENTRY32 spe32;
            spe32 = new NativeMethods.PROCESSENTRY32();
            // dwSize must hold the structure size before Process32First is called, or the call
            // does not fill the entry.
            spe32.dwSize = (uint)Marshal.SizeOf(typeof(NativeMethods.PROCESSENTRY32));

            if (!NativeMethods.Process32First(handleSpNapShot, ref spe32))
                return new List<SimpleProcess>();
   
            // A do-while, so the entry already filled by Process32First is added before
            // Process32Next moves on; the loop ends when no entry is left.
            do
            {
                // executable name 
                string name = spe32.szExeFile;

                SimpleProcess process = new SimpleProcess((int)spe32.th32ProcessID, name);

                res.Add(process);
            } while (NativeMethods.Process32Next(handleSpNapShot, ref spe32));
        
            
            NativeMethods.CloseHandle(handleSpNapShot);
            return res;

        }

        public static Int64 getProcessWorkingSetViaWMI(int processID)
        {
            Int64 res = 0;
            try {

                // The ID is an int, so the concatenated WQL holds only digits; WorkingSetSize is
                // reported in bytes.
                ManagementObjectCollection wmiData = new WMI("cimv2").query("Select WorkingSetSize from Win32_Process where ProcessId = " + processID.ToString());

                // An empty result throws, but the catch below handles it like any other error, so
                // a missing process returns 0.
                if (wmiData.Count == 0)
                {
                    throw new KeyNotFoundException();
                }
                // Only the first matching object is read.
                foreach (ManagementObject queryObj in wmiData)
                {
                    res = long.Parse(queryObj["WorkingSetSize"].ToString());
                    queryObj.Dispose();
                    break;
                }
                wmiData.Dispose();
                wmiData = null;
            }
            catch (Exception)
            {
                new KeyNotFoundException();
            }
            return res;

        }

        public static Int64 getProcessWorkingSetViaPerformanceCounter(string procName)
        {
            Int64 res = 0;
            try {
                // The counter instance is the file name without its extension, so notepad.exe
                // becomes notepad; the value is the private working set in bytes.
                res = (Int64)new PerformanceCounter("Process", "Working Set - Private", System.IO.Path.GetFileNameWithoutExtension(procName)).NextValue();
            }
            catch (Exception)
            {
                // Every failure, including an unknown instance name, surfaces as
                // KeyNotFoundException.
                throw new KeyNotFoundException();
            }
            return res;
        }
    }
}
