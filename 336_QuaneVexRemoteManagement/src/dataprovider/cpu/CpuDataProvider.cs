/*
 * Answers the LIST_CPU command with a CpuResponsePayload that mixes live CPU counters with fixed
 * processor facts. registerOnCommandManager hands CommandManager a factory that builds a fresh
 * provider. The constructor reads the fixed facts from Win32_Processor, Win32_ComputerSystem and
 * Win32_CacheMemory into fields. execute then calls list, which runs three performance-counter
 * queries and copies those fields into the payload. WMI property reads go through WMIUtil, so a
 * missing or mistyped property becomes 0 or its default. A performance query that returns no rows
 * turns the whole answer into an error payload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using NLog;
using QuaneVex.RemoteManagement.DataAccessor.wmi;
using System.Management;

namespace QuaneVex.RemoteManagement.DataProvider.cpu
{
    class CpuDataProvider : IDataProvider
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fixed processor facts, filled by initialFixCPUdata in the constructor and copied
        /// unchanged into every payload that list builds; baseSpeed is in GHz after division by
        /// 1000.
        /// </summary>
        private double baseSpeed;
        private int sockets;
        private int numberOfcores;
        private int logicalCores;
        private bool virtualization;
        private int l1Cache;
        private int l2Cache;
        private int l3Cache;
        private string cpuName = String.Empty;

        /// <summary>
        /// Only LIST_CPU is handled; both registration and isSupported read this list.
        /// </summary>
        private static readonly List<CommandType> SUPPORTED_COMMANDS = new List<CommandType>() { CommandType.LIST_CPU };      
        /// <summary>
        /// Registers one factory per supported command. Each time a factory is invoked it
        /// constructs a new provider, so the Win32_Processor queries in the constructor run again.
        /// </summary>
        public static void registerOnCommandManager()
        {
            foreach (CommandType commandType in SUPPORTED_COMMANDS)
            {
                CommandManager.registerDataProvider(commandType, () =>
                {
                    return new CpuDataProvider();
                });
            }
        }
        /// <summary>
        /// Runs the three performance queries that list uses and disposes each result without
        /// reading any value. The return inside the innermost using still disposes all six nested
        /// resources on the way out.
        /// </summary>
        public static void preloadData()
        {
            using (ManagementObjectSearcher wmi = new ManagementObjectSearcher("SELECT * FROM Win32_PerfFormattedData_PerfOS_Processor"))
            {
                using (wmi.Get())
                {
                    using (ManagementObjectSearcher wmi2 = new ManagementObjectSearcher("select * from Win32_PerfFormattedData_Counters_ProcessorInformation where Name='_Total'"))
                    {
                        using (wmi2.Get())
                        {
                            using (ManagementObjectSearcher wmi1 = new ManagementObjectSearcher("SELECT * FROM Win32_PerfFormattedData_PerfOS_System"))
                            {
                                using (wmi1.Get())
                                    return;
                            }
                        }
                    }
                }
            }
        }
        public CpuDataProvider()
        {
            this.initialFixCPUdata();
        }

        /// <summary>
        /// The command is not inspected; every call produces a full CPU listing.
        /// </summary>
        public IResponsePayload execute(IDataCommand command)
        {
            CpuResponsePayload responsePayload = new CpuResponsePayload();

            responsePayload = this.list(responsePayload);

            return responsePayload;
        }

        public bool isSupported(IDataCommand command)
        {
            return SUPPORTED_COMMANDS.Contains(command.Command);
        }


        /// <summary>
        /// Runs three queries in order: per-core usage, then current frequency, then system
        /// counters. coreCounter is reused to hold each query's row count. Any query that returns
        /// zero rows discards everything gathered so far and returns an ERROR payload with the
        /// message no_cpu. The stopwatch only feeds the debug timing log.
        /// </summary>
        private CpuResponsePayload list(CpuResponsePayload responsePayload)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            int coreCounter = 0;
            using (ManagementObjectSearcher wmi = new ManagementObjectSearcher("SELECT * FROM Win32_PerfFormattedData_PerfOS_Processor"))
            {
                using (ManagementObjectCollection wmiClassObjectCollection = wmi.Get())
                {
                    coreCounter = wmiClassObjectCollection.Count;

                    foreach (ManagementObject managementObject in wmiClassObjectCollection)
                    {
                        string coreName = WMIUtil.accessPropertyAsString(managementObject, "Name", string.Empty);
                        ulong CpuValue = WMIUtil.accessPropertyAsUInt64(managementObject, "PercentProcessorTime", 0);

                        // Rows are told apart by Name. The _Total row sets TotalUsage; every other
                        // row is stored in Cores under its Name, replacing any earlier entry with
                        // the same name.
                        if ("_Total".Equals(coreName))
                        {
                            responsePayload.TotalUsage = CpuValue;
                        }
                        else
                        {
                            responsePayload.setCoreValue(coreName, CpuValue);
                        }

                    }
                }
            }
            if (coreCounter == 0)
            {
                //in case of wmi binary object corruption this data provider stop working 
                return new CpuResponsePayload(ResultType.ERROR, "no_cpu");
            }
            //Realcpu frequency
            double CurrentSpeed = -1;
            using (ManagementObjectSearcher wmi = new ManagementObjectSearcher("select * from Win32_PerfFormattedData_Counters_ProcessorInformation where Name='_Total'"))
            {
                using (ManagementObjectCollection wmiClassObjectCollection = wmi.Get())
                {
                    log.Debug("found " + wmiClassObjectCollection.Count.ToString() + " cpu data in Win32_PerfFormattedData_Counters_ProcessorInformation");
                    coreCounter = wmiClassObjectCollection.Count;
                    foreach (ManagementObject managementObject in wmiClassObjectCollection)
                    {
                        // ProcessorFrequency is in MHz, so dividing by 1000 gives GHz. Scaling by
                        // PercentProcessorPerformance gives the current speed; for example, 3000
                        // MHz at 120 percent becomes 3.0 * 120 / 100 = 3.6, rounded to two
                        // decimals.
                        double freq = WMIUtil.accessPropertyAsUInt32(managementObject, "ProcessorFrequency", 0);
                        freq = freq / 1000;

                        double performencePercentage = WMIUtil.accessPropertyAsUInt64(managementObject, "PercentProcessorPerformance", 0);

                        // If several rows came back, the last one would win; the Name='_Total'
                        // filter selects the single total row.
                        CurrentSpeed = Math.Round(performencePercentage * freq / 100, 2);
                    }
                }
            }
            if (coreCounter == 0)
            {
                //in case of wmi binary object corruption this data provider stop working 
                return new CpuResponsePayload(ResultType.ERROR, "no_cpu");
            }
            responsePayload.CurrentSpeed = CurrentSpeed;

            using (ManagementObjectSearcher wmi = new ManagementObjectSearcher("SELECT * FROM Win32_PerfFormattedData_PerfOS_System"))
            {
                using (ManagementObjectCollection wmiClassObjectCollection = wmi.Get())
                {
                    log.Debug("found " + wmiClassObjectCollection.Count.ToString() + " cpu data in Win32_PerfFormattedData_PerfOS_System");
                    coreCounter = wmiClassObjectCollection.Count;
                    foreach (ManagementObject managementObject in wmiClassObjectCollection)
                    {
                        responsePayload.Processes = (int)WMIUtil.accessPropertyAsUInt32(managementObject, "Processes", 0);
                        log.Debug("Processes: " + responsePayload.Processes.ToString());
                        responsePayload.Threads = (int)WMIUtil.accessPropertyAsUInt32(managementObject, "Threads", 0);
                        log.Debug("Threads: " + responsePayload.Threads.ToString());
                        // The handle count comes from a separate query on the _Total process row.
                        // If that query fails, using accepts the null result and the accessor
                        // returns 0.
                        using (ManagementBaseObject wmiObject = WMIUtil.getFirstObjectFromWMIClass("Select * from Win32_PerfRawData_PerfProc_Process where Name='_Total'"))
                        {
                            responsePayload.Handles = (int)WMIUtil.accessPropertyAsUInt32(wmiObject, "HandleCount", 0);
                        }
                        log.Debug("Handles: " + responsePayload.Handles.ToString());
                        // SystemUpTime is read through the UInt64 accessor and stored as
                        // UpTimeInSec.
                        long UpTime = (long)WMIUtil.accessPropertyAsUInt64(managementObject, "SystemUpTime", 0);
                        responsePayload.UpTimeInSec = UpTime;
                        log.Debug("SystemUpTime: " + responsePayload.UpTimeInSec.ToString());
                    }
                }
            }
            if (coreCounter == 0)
            {
                //in case of wmi binary object corruption this data provider stop working 
                return new CpuResponsePayload(ResultType.ERROR, "no_cpu");
            }
            stopWatch.Stop();

            // The fixed facts from the constructor are copied last, and only on the success path.
            responsePayload.Name = this.cpuName;
            responsePayload.BaseSpeed = this.baseSpeed;
            responsePayload.Sockets = this.sockets;
            responsePayload.NumberOfCores = this.numberOfcores;
            responsePayload.LogicalCores = this.logicalCores;
            responsePayload.Virtualization = this.virtualization;
            responsePayload.L1Cache = this.l1Cache;
            responsePayload.L2Cache = this.l2Cache;
            responsePayload.L3Cache = this.l3Cache;
            log.Debug("Name: " + this.cpuName);
            log.Debug("BaseSpeed: " + this.baseSpeed.ToString());
            log.Debug("Sockets: " + this.sockets.ToString());
            log.Debug("NumberOfCores: " + this.numberOfcores.ToString());
            log.Debug("LogicalCores: " + this.logicalCores.ToString());
            log.Debug("Virtualization: " + this.virtualization.ToString());
            log.Debug("L1Cache: " + this.l1Cache.ToString());
            log.Debug("L2Cache: " + this.l2Cache.ToString());
            log.Debug("L3Cache: " + this.l3Cache.ToString());
            log.Debug("CurrentSpeed: " + CurrentSpeed.ToString());
            log.Debug("querying data took {time} ms", stopWatch.ElapsedMilliseconds);

            return responsePayload;
        }
        /// <summary>
        /// Reads Win32_Processor, and each row overwrites the fields. With several processor rows,
        /// the last row's name, speed and core counts are kept rather than summed. MaxClockSpeed
        /// divided by 1000.0 and rounded to one decimal turns 2496 into 2.5.
        /// </summary>
        private void initialFixCPUdata()
        {
            using (ManagementObjectSearcher wmi = new ManagementObjectSearcher("SELECT * FROM Win32_Processor"))
            {
                using (ManagementObjectCollection wmiClassObjectCollection = wmi.Get())
                {
                    foreach (ManagementObject managementObject in wmiClassObjectCollection)
                    {
                        double baseSpeed = Math.Round(WMIUtil.accessPropertyAsUInt32(managementObject, "MaxClockSpeed", 0) / 1000.0, 1);
                        this.cpuName = WMIUtil.accessPropertyAsString(managementObject, "Name", string.Empty);
                        this.baseSpeed = baseSpeed;
                        // Sockets comes from NumberOfProcessors in Win32_ComputerSystem, which is
                        // queried again for each processor row.
                        using (ManagementBaseObject wmiObject = WMIUtil.getFirstObjectFromWMIClass("Select * from Win32_ComputerSystem"))
                        {
                            this.sockets = (int)WMIUtil.accessPropertyAsUInt32(wmiObject, "NumberOfProcessors", 0);
                        }
                        this.numberOfcores = (int)WMIUtil.accessPropertyAsUInt32(managementObject, "NumberOfCores", 0);
                        this.logicalCores = (int)WMIUtil.accessPropertyAsUInt32(managementObject, "NumberOfLogicalProcessors", 0);
                        this.virtualization = WMIUtil.accessPropertyAsBool(managementObject, "VirtualizationFirmwareEnabled", false);
                        // An exception in any of these try blocks leaves that cache field at its
                        // prior value, which starts as 0.
                        try
                        {

                            // L1 size is the InstalledSize of the first Win32_CacheMemory row
                            // whose Purpose is 'L1 Cache', not a value from the processor row as
                            // L2 and L3 are.
                            using (ManagementBaseObject wmiObject = WMIUtil.getFirstObjectFromWMIClass("SELECT * FROM Win32_CacheMemory Where Purpose = 'L1 Cache'"))
                            {
                                this.l1Cache = (int)WMIUtil.accessPropertyAsUInt32(wmiObject, "InstalledSize", 0);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            this.l2Cache = (int)WMIUtil.accessPropertyAsUInt32(managementObject, "L2CacheSize", 0);
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            this.l3Cache = (int)WMIUtil.accessPropertyAsUInt32(managementObject, "L3CacheSize", 0);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Nothing to release: each WMI searcher and collection is disposed inside the method that
        /// opens it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
