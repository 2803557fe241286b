using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using NLog;
using QuaneVex.RemoteManagement.DataAccessor.wmi;
using QuaneVex.RemoteManagement.DataProvider.network;

namespace QuaneVex.RemoteManagement.DataProvider.network
{
    internal class NetworkDataProvider : IDataProvider
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static readonly List<CommandType> SUPPORTED_COMMANDS = new List<CommandType>()
        {
            CommandType.LIST_NETWORKS,
            CommandType.GET_NETWORK
        };

        public static void registerOnCommandManager()
        {
            foreach (CommandType commandType in SUPPORTED_COMMANDS)
            {
                CommandManager.registerDataProvider(commandType, () => { return new NetworkDataProvider(); });
            }
        }

        public IResponsePayload execute(IDataCommand command)
        {
            if (command.RequestPayload == null && command.RawRequestPayload != null)
            {
                command.RequestPayload = command.RawRequestPayload.ToObject<NetworkRequestPayload>();
            } 
            else if (command.RequestPayload == null)
            {
                command.RequestPayload = new NetworkRequestPayload();
            }

            NetworkRequestPayload? payload = (NetworkRequestPayload?)command.RequestPayload;

            NetworkResponsePayload resultPayload = new NetworkResponsePayload();
            switch (command.Command)
            {
                case CommandType.LIST_NETWORKS:
                    resultPayload = list(resultPayload);
                    break;
                case CommandType.GET_NETWORK:
                    resultPayload = get(payload.Network.Name, resultPayload);
                    break;
            }

            return resultPayload;
        }

        public bool isSupported(IDataCommand command)
        {
            return SUPPORTED_COMMANDS.Contains(command.Command);
        }

        public static void preloadData()
        {
            using (var moSearcher = new ManagementObjectSearcher("select * from Win32_NetworkAdapter"))
            {
                using (moSearcher.Get())
                    return;
            }
        }

        private NetworkResponsePayload get(string name, NetworkResponsePayload responsePayload)
        {
            return listByNetInt(responsePayload, name);
        }

        private NetworkResponsePayload list(NetworkResponsePayload responsePayload)
        {
            return listNetworks(responsePayload);
        }

        private NetworkResponsePayload listNetworks(NetworkResponsePayload responsePayload)
        {
            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in nics)
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback) 
                {
                    NetworkPayload network = new NetworkPayload();
                    network.Name = networkInterface.Name;
                    network.AdapterDescr = networkInterface.Description;
                    responsePayload.addNetwork(network);
                }
            }
            return responsePayload;
        }

        private NetworkResponsePayload listByNetInt(NetworkResponsePayload responsePayload ,string name)
        {
            try
            {
                WiFiData wifidata = getWifiData();
                IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface networkInterface in nics)
                {
                    NetworkPayload network = new NetworkPayload();
                    if ((name != string.Empty && !name.Equals(networkInterface.Name)))
                    {
                        continue;
                    }
                    if (networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        network.Name = networkInterface.Name;
                        log.Debug("Name:" + network.Name);
                        network.AdapterDescr = networkInterface.Description;
                        log.Debug("Description:" + network.AdapterDescr);

                        IPInterfaceProperties properties = networkInterface.GetIPProperties();
                        try
                        {
                            network.DNSName = properties.DnsSuffix;
                            log.Debug("DNSName:" + network.DNSName);
                        }
                        catch (Exception)
                        {
                        }

                        NetworkInterfaceType type = networkInterface.NetworkInterfaceType;
                        if (type.ToString().Equals("53"))
                        {
                            network.ConType = "Ethernet";
                        } 
                        else
                        {
                            network.ConType = type.ToString();
                        }
                        log.Debug("ConType:" + network.ConType);

                        string ipv4Address = string.Empty;
                        string ipv6Address = string.Empty;
                        foreach (var adressInformation in properties.UnicastAddresses)
                        {
                            if (adressInformation.IsDnsEligible || properties.UnicastAddresses.Count == 2)
                            {
                                if (adressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    ipv4Address = adressInformation.Address.ToString();
                                }
                                if (adressInformation.Address.AddressFamily == AddressFamily.InterNetworkV6)
                                {
                                    ipv6Address = adressInformation.Address.ToString();
                                }
                            }
                        }
                        if (!String.IsNullOrEmpty(ipv4Address))
                        {
                            network.IPv4 = ipv4Address;
                            log.Debug("IPv4:" + network.IPv4);
                        }

                        if (!String.IsNullOrEmpty(ipv6Address))
                        {
                            network.IPv6 = ipv6Address;
                            log.Debug("IPv6:" + network.IPv6);
                        }

                        IPInterfaceStatistics firstIp4Stats = networkInterface.GetIPStatistics();
                        Thread.Sleep(1000);
                        IPInterfaceStatistics secondIp4Stats = networkInterface.GetIPStatistics();
                        long bytesReceived = secondIp4Stats.BytesReceived;
                        long bytesSent = secondIp4Stats.BytesSent;
                        if (bytesReceived < firstIp4Stats.BytesReceived)
                            bytesReceived = (Int64.MaxValue - firstIp4Stats.BytesReceived) + bytesReceived;
                        if (bytesSent < firstIp4Stats.BytesSent)
                            bytesSent = (Int64.MaxValue - firstIp4Stats.BytesSent) + bytesSent;
                        network.BytesReceivedPerSec = bytesReceived - firstIp4Stats.BytesReceived;
                        network.BytesSentPerSec = bytesSent - firstIp4Stats.BytesSent;
                        network.BytesTotalPerSec = network.BytesReceivedPerSec + network.BytesSentPerSec;

                        string escapedDescr = (network.AdapterDescr ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                        ManagementBaseObject ifwmi = WMIUtil.getFirstObjectFromWMIClass("select * from Win32_NetworkAdapter where NetEnabled = TRUE AND Name ='" + escapedDescr + "'");
                        if (ifwmi != null)
                        {
                            string netceter = WMIUtil.accessPropertyAsString(ifwmi , "Name" , string.Empty);
                            if (!string.IsNullOrEmpty(wifidata.rawData) && !string.IsNullOrEmpty(wifidata.SSID) && !string.IsNullOrEmpty(wifidata.Signal) && wifidata.rawData.Contains(netceter))
                            {
                                network.SSID = wifidata.SSID;
                                network.Signal = wifidata.Signal;
                                log.Debug("SSID: " + wifidata.SSID);
                                log.Debug("Signal: " + wifidata.Signal);
                            }
                        }
                        
                        responsePayload.addNetwork(network);
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug(e, "NetworkDataProvider error: " + e.Message + "STACK: " + e.StackTrace);
            }
            return responsePayload;
        }

        private WiFiData getWifiData()
        {
            WiFiData returnValue = new WiFiData();
            Process process = new Process();
            process.StartInfo.FileName = "netsh.exe";
            process.StartInfo.Arguments = "wlan show interfaces ";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            process.WaitForExit();
            string str = process.StandardOutput.ReadToEnd();
            returnValue.rawData = str;
            using (StringReader r = new StringReader(str))
            {
                string txtLine = string.Empty;
                while ((txtLine = r.ReadLine()) != null)
                {
                    if (txtLine.Contains("SSID") && !txtLine.Contains("BSSID"))
                    {
                        returnValue.SSID = txtLine.Substring(txtLine.IndexOf(":") + 1).Trim();
                    }
                    if (txtLine.Contains("BSSID"))
                    {
                        returnValue.BSSID = txtLine.Substring(txtLine.IndexOf(":") + 1).Trim();
                    }
                    if (txtLine.Contains("Signal"))
                    {
                        returnValue.Signal = txtLine.Substring(txtLine.IndexOf(":") + 1).Trim();
                    }
                }
            }

            return returnValue;
        }

        public void Dispose()
        {
        }
    }
    public class WiFiData
    {
        public string rawData { get; set; }
        public string SSID { get; set; }
        public string BSSID { get; set; }
        public string Signal { get; set; }
    }
}
