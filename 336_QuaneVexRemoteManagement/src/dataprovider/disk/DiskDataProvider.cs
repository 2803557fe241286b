using NLog;
using QuaneVex.RemoteManagement.DataAccessor.wmi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace QuaneVex.RemoteManagement.DataProvider.disk
{
    /// <summary>
    /// Lists physical disks and reports counters, capacity, boot and page-file flags, and response
    /// time.
    /// </summary>
    class DiskDataProvider : IDataProvider
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private static readonly List<CommandType> SUPPORTED_COMMANDS = new List<CommandType>()
        {
            CommandType.LIST_DISKS, CommandType.GET_DISK
        };
        
        private const string query = "SELECT * FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name != '_Total'";
        private const string queryByName = "SELECT * FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name = \"{0}\"";

        [DllImport("pdh.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint PdhLookupPerfNameByIndex(
           [MarshalAs(UnmanagedType.LPWStr)]string szMachineName, // [in, optional]
           uint dwNameIndex,                                      // [in]
           StringBuilder szNameBuffer,                            // [out]
           ref uint pcchNameBufferSize                            // [in, out]
        );

        public static void registerOnCommandManager()
        {
            foreach (CommandType command in SUPPORTED_COMMANDS)
                CommandManager.registerDataProvider(command, () => { return new DiskDataProvider(); });
        }

        public IResponsePayload execute(IDataCommand command)
        {
            if (command.RequestPayload == null && command.RawRequestPayload != null)
                command.RequestPayload = ((Newtonsoft.Json.Linq.JToken)command.RawRequestPayload).ToObject<DiskRequestPayload>();
            else if (command.RequestPayload == null)
                command.RequestPayload = new DiskRequestPayload();

            DiskRequestPayload requestPayload = (DiskRequestPayload)command.RequestPayload;
            DiskReponsePayload responsePayload = new DiskReponsePayload();

            switch (command.Command)
            {
                case CommandType.LIST_DISKS:
                    responsePayload = list(responsePayload);
                    break;
                case CommandType.GET_DISK:
                    // Disk must be present in the request, or this throws.
                    responsePayload = get(requestPayload.Disk.Name, responsePayload);
                    break;
            }
            return responsePayload;
        }

        public bool isSupported(IDataCommand command)
        {
            return SUPPORTED_COMMANDS.Contains(command.Command);
        }

        /// <summary>
        /// Backslash is escaped first so the escapes added for the quotes are not doubled.
        /// </summary>
        private static string escapeWql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
        }

        private DiskReponsePayload get(string name, DiskReponsePayload responsePayload)
        {
            return listByQuery(responsePayload, String.Format(queryByName, escapeWql(name)));
        }
        private DiskReponsePayload list(DiskReponsePayload responsePayload)
        {
            return listInstances(responsePayload);
        }

        private DiskReponsePayload listInstances(DiskReponsePayload responsePayload)
        {
            StringBuilder szObjectName = new StringBuilder(1024);
            // In/out size in characters; the call updates it to the length it wrote.
            uint pcchBufferSize = (uint)szObjectName.Capacity;
            // Determine name for "PhysicalDisk" and store in szObjectName
            PdhLookupPerfNameByIndex(null, 234, szObjectName, ref pcchBufferSize);
            // Create PerformanceCounterCategory for "PhysicalDisk" categories and iterate over categories
            PerformanceCounterCategory category = new PerformanceCounterCategory(szObjectName.ToString());
            var instancenames = category.GetInstanceNames();
            foreach (string name in instancenames)
            {
                if (name != "_Total")
                {
                    DiskPayload dp = new DiskPayload { Name = name };
                    responsePayload.addDisk(dp);
                }
            }
            return responsePayload;
        }

        private DiskReponsePayload listByQuery(DiskReponsePayload responsePayload, string query)
        {
  
            using (ManagementObjectSearcher mbs = new ManagementObjectSearcher(query))
            {             
                using (ManagementObjectCollection moc = mbs.Get())
                {
                    foreach (ManagementObject mo in moc)
                    {
                        // Instance names look like "0 C:"; the leading number selects
                        // PHYSICALDRIVE0 and the second token is the letter.
                        string storageName = mo["Name"].ToString();
                        string storageNumber = storageName;
                        string letter = string.Empty;
                        if (storageName.Contains(" "))
                        {
                            storageNumber = storageName.Split(' ')[0].Trim();
                            // Only the first letter is kept, so the volume flags reflect just that
                            // volume on a disk with several.
                            letter = storageName.Split(' ')[1].Trim();
                        }

                        bool isSystem = false;
                        bool hasPageFile = false;

                        if (!String.IsNullOrEmpty(letter))
                        {
                            try
                            {
                                using (ManagementBaseObject mb = WMIUtil.getFirstObjectFromWMIClass("SELECT * FROM Win32_Volume where DriveLetter = '" + escapeWql(letter) + "'"))
                                {
                                    isSystem = WMIUtil.accessPropertyAsBool(mb, "BootVolume", false);//seams to not be reliable on different wmi implementations
                                    hasPageFile = WMIUtil.accessPropertyAsBool(mb, "PageFilePresent", false);                                    
                                }                                    
                            }  catch(Exception ex) { }
                        }
                        

                        
                        //Win32_PerfFormattedData_PerfDisk_PhysicalDisk (ms definition)
                        //these properties are non reliable on different wmi imple
                        ulong diskReadBytesPersec = WMIUtil.accessPropertyAsUInt64(mo, "DiskReadBytesPersec", 0);
                        ulong diskWriteBytesPersec = WMIUtil.accessPropertyAsUInt64(mo, "DiskWriteBytesPersec", 0);
                        ulong percentDiskReadTime = WMIUtil.accessPropertyAsUInt64(mo, "PercentDiskReadTime", 0);
                        ulong percentDiskWriteTime = WMIUtil.accessPropertyAsUInt64(mo, "PercentDiskWriteTime", 0);
                        ulong percentDiskTime = WMIUtil.accessPropertyAsUInt64(mo, "PercentDiskTime", 0);

                        //https://msdn.microsoft.com/en-us/library/windows/hardware/gg462963.aspx

                        //https://msdn.microsoft.com/en-us/library/aa394132.aspx
                        using (ManagementObject mo1 = new ManagementObject("Win32_DiskDrive.DeviceID='\\\\.\\PHYSICALDRIVE" + storageNumber + "'"))
                        {
                            string model = WMIUtil.accessPropertyAsString(mo1, "Model", string.Empty);
                            ulong capacity = WMIUtil.accessPropertyAsUInt64(mo1, "Size", 0);

                            DiskPayload dp = new DiskPayload
                            {
                                Name = storageName,
                                Model = model,
                                DiskReadBytesPersec = diskReadBytesPersec,
                                DiskWriteBytesPersec = diskWriteBytesPersec,
                                PercentDiskReadTime = percentDiskReadTime,
                                PercentDiskWriteTime = percentDiskWriteTime,
                                PercentDiskTime = percentDiskTime,
                                Capacity = capacity,
                                IsSystem = isSystem,
                                HasPageFile = hasPageFile
                            };
                            //some wmi provider does not provide this field (observed on Dell R440)
                            //therefore we calculate it manually  
                            dp.AvgResponseTime = getAvgDiskResponseTimeInMS(storageName);


                            log.Debug("Name:" + dp.Name);
                            log.Debug("Model:" + dp.Model);
                            log.Debug("Lesegeschwindigkeit:" + dp.DiskReadBytesPersec.ToString());
                            log.Debug("Schreibgeschwindigkeit:" + dp.DiskWriteBytesPersec.ToString());
                            log.Debug("Aktive Zeit:" + dp.PercentDiskTime.ToString());
                            log.Debug("Capacity:" + dp.Capacity.ToString());
                            log.Debug("System:" + dp.IsSystem.ToString());
                            log.Debug("PageFile:" + dp.HasPageFile.ToString());
                            responsePayload.addDisk(dp);
                        }

                    }
                }
            }
            return responsePayload;
        }
        /* 1)https://blogs.technet.microsoft.com/mniederhausern/2013/12/13/how-to-calculate-the-disk-latency/ :
         * Avg. Disk sec/Transfer – referred to the Disk response time.
         * Monitors the time in seconds for all the requests issued to the disk (Transfer) to complete.
         * So, disk response time, has to take into account not only the productive disk time, but also the idle time.
         * If the disk has to wait five seconds idle before it can be used, 
         * the response time should be counted as five seconds, also if the response time to disk is low.

         * 2)https://msdn.microsoft.com/en-us/library/aa394307(vs.85).aspx
         * AvgDisksecPerTransfer -> Ten seconds will be shown as 10,000,000
         * AvgDiskSecPerTransfer_Base ->
         * "The use of a base is normal. An instantaneous counter displays a measurement at the time it was last updated.
         * Therefore, a computed counter can require the average during a given time period like 1 second.
         * The base is used together with the actual display value to provide the correct average over that given period.
         */

        private double getAvgDiskResponseTimeInMS(string driveLetter)
        {
            // The query is restricted to one instance to avoid enumerating the whole class.
            string query = "SELECT AvgDisksecPerTransfer,AvgDiskSecPerTransfer_Base,Name,Timestamp_Perftime,Frequency_PerfTime FROM Win32_PerfRawData_PerfDisk_PhysicalDisk";
            query += " WHERE Name = '" + escapeWql(driveLetter) + "'";
            //Selecting Every row in WMI Namepace can cause the WMI service and ManagementObject class to crash!

            double AvgDisksecPerTransfer = 0;
            double AvgDiskSecPerTransfer_Base = 0;
            double Timestamp_Perftime = 0;
            double Frequency_PerfTime = 0;

            // -1 is returned when WMI never yields the row.
            double result = -1;

            //ids of our saved values to see if this if a new request
            double AvgDisksecPerTransfer_Old = 0;
            double Timestamp_Perftime_Old = 0;
            double AvgDiskSecPerTransfer_Base_Old = 0;
            double Frequency_PerfTime_Old = 0;

            bool loop = true;
            int maxTries = 0;
            bool wmiresult = false;

            // Samples up to three times, 500 ms apart, until two consecutive samples differ in
            // both counter and timestamp.
            while (loop && maxTries < 3)
            {
                using (ManagementBaseObject mb = WMIUtil.getFirstObjectFromWMIClass(query))
                {
                    if (mb != null)
                    {
                        wmiresult = true;
                        AvgDisksecPerTransfer_Old = AvgDisksecPerTransfer;
                        AvgDiskSecPerTransfer_Base_Old = AvgDiskSecPerTransfer_Base;
                        Timestamp_Perftime_Old = Timestamp_Perftime;
                        Frequency_PerfTime_Old = Frequency_PerfTime;

                        AvgDisksecPerTransfer = WMIUtil.accessPropertyAsUInt32(mb, "AvgDisksecPerTransfer", 0);
                        AvgDiskSecPerTransfer_Base = WMIUtil.accessPropertyAsUInt32(mb, "AvgDiskSecPerTransfer_Base", 0);
                        Timestamp_Perftime = WMIUtil.accessPropertyAsUInt64(mb, "Timestamp_Perftime", 0);
                        Frequency_PerfTime = WMIUtil.accessPropertyAsUInt64(mb, "Frequency_PerfTime", 0);

                    }
                }
                //first try if we got old values saved
                if (Frequency_PerfTime_Old != 0 && AvgDiskSecPerTransfer_Base_Old != 0 && Timestamp_Perftime_Old != 0 && AvgDisksecPerTransfer_Old != 0)
                {
                    //second if we have difference between last result and current result
                    //if both is same, we need to repeat the loop
                    if (AvgDisksecPerTransfer != AvgDisksecPerTransfer_Old && Timestamp_Perftime != Timestamp_Perftime_Old)
                    {
                        loop = false;
                    }
                    else
                    {
                        maxTries++;
                        System.Threading.Thread.Sleep(500);
                    }
                }
                else
                {
                    maxTries++;
                    Thread.Sleep(500);
                }
            }

            if (wmiresult)
            {
                try
                {
                    // Counter delta divided by the frequency gives seconds, divided by the base
                    // delta gives the average per transfer, then scaled by 1000 to milliseconds.
                    // A disk with no transfers between the samples reports 0.
                    double baseDelta = AvgDiskSecPerTransfer_Base - AvgDiskSecPerTransfer_Base_Old;
                    result = AvgDisksecPerTransfer - AvgDisksecPerTransfer_Old;
                    result /= Frequency_PerfTime;
                    result = baseDelta == 0 ? 0 : result / baseDelta;
                    result *= 1000;
                    result = Math.Round(result, 1);
                }
                catch (Exception ex)
                {
                    result = 0;
                }
                log.Debug("AvgDisk alternative Result to " + driveLetter + ": " + result.ToString());
            }

            return result;
        }


        public void Dispose() { }
    }
}
