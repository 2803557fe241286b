/*
 * Wraps the Windows print spooler API through P/Invoke to read the state of one named printer and
 * to enumerate installed printers. getLocalPrinterStatus drives the check. GetPrinterInfo opens
 * the printer and reads a level-2 PRINTER_INFO_2 with a size query followed by a fill call. The
 * Status word then decides between Ok and Critical and is written into the caller's Result and its
 * message text. Name lists come either from enumPrinters, which uses the same two-call pattern
 * with EnumPrinters and copies each record out of unmanaged memory, or from the System.Drawing
 * installed-printer collection.
 */
using QuaneVex.DataTypes.Agents;
using System; 
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaneVex.Agents.LocalPrinterAgent
{
    internal class LocalPrinterFuncs
    {
        /// <summary>
        /// Win32 error code for a buffer that is too small; enumPrinters uses it to tell an
        /// expected size query apart from a real failure.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Logs under the LocalPrinterAgent type, so messages from here share the agent's logger
        /// name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(LocalPrinterAgent));

        //Importing required dll functions
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetPrinter(
           IntPtr hPrinter,
           int dwLevel,
           IntPtr pPrinter,
           int dwBuf,
           out int dwNeeded
        );

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern int ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EnumPrintersW(int flags, [MarshalAs(UnmanagedType.LPTStr)] string printerName, int level, IntPtr buffer, int bufferSize, [Out] out int requiredBufferSize, [Out] out int numPrintersReturned);

        /// <summary>
        /// pcbNeeded receives the byte size the caller must allocate and pcReturned the number of
        /// records written.
        /// </summary>
        [DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool EnumPrinters(LocalPrinterEnumeration.PrinterEnumFlags Flags, string Name, UInt32 Level, IntPtr pPrinterEnum, UInt32 cbBuf, ref UInt32 pcbNeeded, ref UInt32 pcReturned);

        /// <summary>
        /// struct for the winspool functions
        /// </summary>
        public struct PRINTER_DEFAULTS
        {
            /// <summary>
            /// GetPrinterInfo leaves all three fields zeroed: no data type, no device mode and an
            /// access mask of 0.
            /// </summary>
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        //Get the printer information
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PRINTER_INFO_2
        {
            /// <summary>
            /// Field order and types must match the native level-2 layout exactly, because
            /// PtrToStructure reads the buffer sequentially and enumPrinters steps through arrays
            /// by Marshal.SizeOf of this struct.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pServerName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrinterName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pShareName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPortName; 
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDriverName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pComment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pLocation;
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pSepFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDatatype;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            /// <summary>
            /// Bit set decoded through LocalPrinterEnumeration.PrinterStatus; getLocalPrinterStatus
            /// treats only 0 as Ok.
            /// </summary>
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        } 

        /// <summary>
        /// Get a printerstatus with the status return code from win32 head.
        /// </summary>
        /// <returns></returns>
        public Result getLocalPrinterStatus(string printerName, Result result)
        {
            // Collects the readable report that replaces result.Message at the end, on the error
            // paths as well.
            System.Text.StringBuilder spyResult = new System.Text.StringBuilder();
            spyResult.AppendLine("Local Printer Overview");
            spyResult.AppendLine("--------------------------------------------");
            try
            {
                LocalPrinterFuncs.PRINTER_INFO_2 printerInfo = GetPrinterInfo(printerName);
                ResultValue printerResult = new ResultValue(ResultState.Ok);

                // An empty name means GetPrinterInfo returned its default struct because the
                // printer could not be opened or read, so the printer is treated as missing.
                if (!String.IsNullOrEmpty(printerInfo.pPrinterName))
                {
                    // Any nonzero bit, including busy or printing, counts as Critical; e.g. Status
                    // 0x80 gives stateStr "PRINTER_STATUS_OFFLINE".
                    if (printerInfo.Status != 0) //not OK
                    {
                        printerResult = new ResultValue(ResultState.Critical);
                        result.State = ResultState.Critical;

                        LocalPrinterEnumeration.PrinterStatus printerEnumStatus = (LocalPrinterEnumeration.PrinterStatus)printerInfo.Status;
                        spyResult.AppendLine(string.Format("--Error: Printer {0} has a bad state: {1}", printerInfo.pPrinterName, printerEnumStatus));

                        printerResult.addValue("stateStr", printerEnumStatus.ToString());
                    }
                    else
                    {
                        // The OK branch leaves result.State as the caller created it and reports
                        // only through printerResult.
                        spyResult.AppendLine(string.Format("--OK: Printer {0} is ready!", printerInfo.pPrinterName));
                        printerResult.addValue("stateStr", ResultState.Ok.ToString());
                    }
                    printerResult.addValue("name", printerInfo.pPrinterName);
                    // The nested value carries stateStr and name under the key printerVal.
                    result.addValue("printerVal", printerResult);
                }
                else
                {
                    log4.Error("Local Printer doesn't exists.");
                    spyResult.AppendLine("The printer you have chosen does not exists. Please make sure the printer is installed.");
                    result.State = ResultState.Critical;
                    result.addValue("printerErr", new ResultValue(ResultState.Critical));
                }
            }
            catch (Exception ex)
            {
                log4.Error("Local Printer unknown error: ", ex);
                spyResult.AppendLine("An unknown error occured during the execution of our Local Printer check.");
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }       
                
            // Overwrites any earlier message on the result with the collected report.
            result.Message = spyResult.ToString();
            return result;
        }

        public string[] getPrinterNames()
        {
            List<string> printerNames = new List<string>();
            try
            {
                // Requests only PRINTER_ENUM_LOCAL, unlike the static GetPrinterNames, which also
                // asks for network printers.
                foreach (LocalPrinterFuncs.PRINTER_INFO_2 p in enumPrinters(LocalPrinterEnumeration.PrinterEnumFlags.PRINTER_ENUM_LOCAL))
                {
                    printerNames.Add(p.pPrinterName);
                }


            }catch(Exception e)
            {
                // The error is logged and rethrown so that getRemoteData can report it through its
                // own catch.
                log4.Error("LocalPrinter getPrinters", e);
                throw e;
            }
            return printerNames.ToArray();
        }

        /// <summary>
        /// Get a list of local and network printer names.
        /// </summary> 
        /// <returns></returns>
        public static string[] GetPrinterNames()
        {
            List<string> printerNames = new List<string>();

            // Combining the flags with | asks the spooler for local and network printers in one
            // enumeration.
            foreach (LocalPrinterFuncs.PRINTER_INFO_2 p in enumPrinters(LocalPrinterEnumeration.PrinterEnumFlags.PRINTER_ENUM_LOCAL | LocalPrinterEnumeration.PrinterEnumFlags.PRINTER_ENUM_NETWORK))
            {
                printerNames.Add(p.pPrinterName);
            }
            return printerNames.ToArray();
        }

        /// <summary>
        /// This Funktion gets a list of the installed printers
        /// </summary>
        /// <returns></returns>
        public List<string> getPrinterList()
        {
            List<string> names = new List<string>();
            // Uses System.Drawing's installed-printer collection instead of the P/Invoke
            // enumeration.
            for (int i = 0; i < PrinterSettings.InstalledPrinters.Count; i++)
            {
                names.Add(PrinterSettings.InstalledPrinters[i]);
            }
            return names;
        }

        /// <summary>
        /// Enumerate the printers. 
        /// LevelPrinter_INFO_2 informations are included.
        /// </summary>
        /// <param name="Flags"></param>
        /// <returns></returns>
        static LocalPrinterFuncs.PRINTER_INFO_2[] enumPrinters(LocalPrinterEnumeration.PrinterEnumFlags Flags)
        {
            UInt32 cbNeeded = 0;
            UInt32 cReturned = 0;
            // The first call passes no buffer only to learn cbNeeded; if it succeeds there is
            // nothing to return, so an empty array is produced.
            if (EnumPrinters(Flags, null, 2, IntPtr.Zero, 0, ref cbNeeded, ref cReturned))
            {
                return new LocalPrinterFuncs.PRINTER_INFO_2[0];
            }

            // Read straight after the call, because a later Win32 call could overwrite the
            // last-error value that SetLastError captured.
            int lastWin32Error = Marshal.GetLastWin32Error();
            if (lastWin32Error == ERROR_INSUFFICIENT_BUFFER)
            {
                // cbNeeded covers the record array plus the strings it points to, which the
                // spooler stores in the same block.
                IntPtr buffer = Marshal.AllocHGlobal((int)cbNeeded);
                if (EnumPrinters(Flags, null, 2, buffer, cbNeeded, ref cbNeeded, ref cReturned))
                {
                    LocalPrinterFuncs.PRINTER_INFO_2[] printerInfo2 = new LocalPrinterFuncs.PRINTER_INFO_2[cReturned];
                    // Records are contiguous: e.g. with cReturned 3 and a struct size S, they
                    // start at buffer, buffer+S and buffer+2S.
                    long offset = buffer.ToInt64();
                    Type type = typeof(LocalPrinterFuncs.PRINTER_INFO_2);
                    int increment = Marshal.SizeOf(type);
                    for (int i = 0; i < cReturned; i++)
                    {
                        // PtrToStructure copies each LPTStr into a managed string, so the array
                        // stays valid after the buffer is freed below.
                        printerInfo2[i] = (LocalPrinterFuncs.PRINTER_INFO_2)Marshal.PtrToStructure(new IntPtr(offset), type);
                        offset += increment;
                    }
                    Marshal.FreeHGlobal(buffer);
                    return printerInfo2;
                }
                
                // When the second call fails, this replaces the error code so that the exception
                // reports that failure.
                lastWin32Error = Marshal.GetLastWin32Error();


            }
            // Reached for any first-call error other than an insufficient buffer, and after a
            // failed second call.
            throw new Win32Exception(lastWin32Error);
        }

        /// <summary>
        /// This funktion returns the information for a printer name.
        /// </summary>
        /// <param name="printerName"></param>
        /// <returns></returns>
        private PRINTER_INFO_2 GetPrinterInfo(string printerName)
        {
            IntPtr printer_handle;
            PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
            PRINTER_INFO_2 printerInfo = new PRINTER_INFO_2();

            //Open the printer
            OpenPrinter(printerName, out printer_handle, ref defaults);


            //Get the required buffer size 
            int dwNeeded = 0;
            // Size query only: its expected failure is not checked, and dwNeeded alone decides
            // whether to continue.
            GetPrinter(printer_handle, 2, IntPtr.Zero, 0, out dwNeeded);

            // dwNeeded stays 0 when the query cannot size the data, e.g. after OpenPrinter failed;
            // the default struct with a null name is then returned.
            if (dwNeeded > 0)
            {
                // Allocate enough space for PRINTER_INFO_2...
                IntPtr ptrPrinterInfo = Marshal.AllocHGlobal(dwNeeded);

                // Second call to Get the printer information . 
                if (GetPrinter(printer_handle, 2, ptrPrinterInfo, dwNeeded, out dwNeeded))
                {
                    //Marshall the PRINTER_INFO_2 structure
                    printerInfo = (PRINTER_INFO_2)Marshal.PtrToStructure(ptrPrinterInfo, typeof(PRINTER_INFO_2));
                }

                // Free the allocated memory.
                Marshal.FreeHGlobal(ptrPrinterInfo);
            }

            // Close the printer
            ClosePrinter(printer_handle);

            return printerInfo;
        }

    }
}
