using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using NLog;
using QuaneVex.RemoteManagement.DataProvider.disk;
using QuaneVex.RemoteManagement.DataProvider.network;

namespace QuaneVex.RemoteManagement.DataProvider.performanceOverview
{
    internal class PerformanceOverviewDataProvider : IDataProvider
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static readonly List<CommandType> SUPPORTED_COMMANDS = new List<CommandType>
        {
            CommandType.LIST_PERFORMANCE_OVERVIEW
        };

        DiskDataProvider Disk { get; } = new DiskDataProvider();
        NetworkDataProvider Network { get; } = new NetworkDataProvider();


        public static void registerOnCommandManager()
        {
            foreach (CommandType commandType in SUPPORTED_COMMANDS)
            {
                CommandManager.registerDataProvider(commandType, () => { return new PerformanceOverviewDataProvider(); });
            }
        }

        public IResponsePayload execute(IDataCommand command)
        {
            PerformanceOverviewResponsePayload performanceOverviewPackage = new PerformanceOverviewResponsePayload();
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            performanceOverviewPackage.addPerformance(new PerformanceOverviewPayload { ResultOfCommand = CommandType.LIST_CPU });
            stopWatch.Stop();
            log.Debug("CPU list in " + Math.Round(stopWatch.Elapsed.TotalSeconds, 2).ToString() + "secs");
            stopWatch.Reset();
            stopWatch.Start();

            performanceOverviewPackage.addPerformance(new PerformanceOverviewPayload { ResultOfCommand = CommandType.LIST_RAM });
            stopWatch.Stop();
            log.Debug("RAM list in " + Math.Round(stopWatch.Elapsed.TotalSeconds, 2).ToString() + "secs");
            stopWatch.Reset();
            stopWatch.Start();

            
            IResponsePayload disks = Disk.execute(new DataCommand(string.Empty, string.Empty, command.LocalCredentials, null, CommandType.LIST_DISKS, command.SkipCredentials));
            stopWatch.Stop();
            log.Debug("DISK list in " + Math.Round(stopWatch.Elapsed.TotalSeconds, 2).ToString() + "secs");
            stopWatch.Reset();
            stopWatch.Start();

            IResponsePayload networks = Network.execute(new DataCommand(string.Empty, string.Empty, command.LocalCredentials, null, CommandType.LIST_NETWORKS, command.SkipCredentials));
            stopWatch.Stop();
            log.Debug("NETWORK list in " + Math.Round(stopWatch.Elapsed.TotalSeconds, 2).ToString() + "secs");

            addDisks(disks, performanceOverviewPackage);
            addNetworks(networks, performanceOverviewPackage);

            return performanceOverviewPackage;
        }

        public bool isSupported(IDataCommand command)
        {
            return SUPPORTED_COMMANDS.Contains(command.Command);
        }

        private void addDisks(IResponsePayload diskReponse, PerformanceOverviewResponsePayload responsePayload)
        {
            if (diskReponse is disk.DiskReponsePayload diskPackages)
            {
                foreach (var diskPackage in diskPackages.DiskList)
                {
                    responsePayload.addPerformance(new PerformanceOverviewPayload { Name = diskPackage.Name, ResultOfCommand = CommandType.LIST_DISKS });
                }
            }
        }

        private void addNetworks(IResponsePayload networkResponse, PerformanceOverviewResponsePayload responsePayload)
        {
            if (networkResponse is network.NetworkResponsePayload networkPackages)
            {
                foreach (var networkPackage in networkPackages.NetworkList)
                {
                    responsePayload.addPerformance(new PerformanceOverviewPayload { Name = networkPackage.Name, ResultOfCommand = CommandType.LIST_NETWORKS });
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
