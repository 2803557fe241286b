using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace QuaneVex.Util.Network
{
    /// <summary>
    /// Helper class for specific network tasks
    /// </summary>
    public static class NetworkTools
    {
        /// <summary>
        /// Gets an available port from all ranges.
        /// </summary>
        /// <returns>The available port.</returns>
        public static int GetAvailablePort()
        {
            // Port 0 is left out of the range, so a 0 from FirstOrDefault means no port is free.
            return GetAvailablePort(1, ushort.MaxValue);
        }

        /// <summary>
        /// Gets an available port starting from the given port number
        /// </summary>
        /// <param name="startPort">The port the search starts at</param>
        /// <returns>The available port.</returns>
        public static int GetAvailablePort(int startPort)
        {
            return GetAvailablePort(startPort, ushort.MaxValue);
        }

        /// <summary>
        /// Gets an available port in the given range
        /// </summary>
        /// <param name="portRange">Port range to scan</param>
        /// <returns>The available port.</returns>
        public static int GetAvailablePort(Range portRange)
        {
            // Range indices are used as they stand; for a from-end index such as ^1, Value is 1,
            // not the port counted from the end.
            return GetAvailablePort(portRange.Start.Value, portRange.End.Value);
        }

        /// <summary>
        /// Gets an available port starting from the given port number
        /// </summary>
        /// <param name="startPort">The port the search starts at</param>
        /// <param name="endPort">The port the search ends at</param>
        /// <returns>The available port.</returns>
        public static int GetAvailablePort(int startPort, int endPort)
        {
            // Only the upper limit is checked; a negative start makes Enumerable.Range include
            // negative numbers.
            if (startPort > 65535)
                throw new ArgumentException($"Can't be greater than {ushort.MaxValue}", nameof(startPort));
            if (endPort > 65535)
                throw new ArgumentException($"Can't be greater than {ushort.MaxValue}", nameof(endPort));
            var startPortInternal = startPort;
            var endportInternal = endPort;
            // Check for invalid range
            if (startPortInternal > endportInternal)
            {
                // A reversed range is swapped instead of rejected: (9000, 8000) scans 8000 to
                // 9000.
                startPortInternal = endPort;
                endportInternal = startPort;
            }

            var properties = IPGlobalProperties.GetIPGlobalProperties();

            // Ignore active connections
            IEnumerable<IPEndPoint> activeEndpoints =
                from c in properties.GetActiveTcpConnections() select c.LocalEndPoint;
            // Ignore active listners
            var tcpListenerEndPoints = properties.GetActiveTcpListeners();
            // Ignore active udp channels
            var udpListenerEndPoints = properties.GetActiveUdpListeners();

            // TCP and UDP ports go into one set, so a port counts as used if either protocol holds
            // it.
            var usedPorts = from e in activeEndpoints.Concat(tcpListenerEndPoints).Concat(udpListenerEndPoints)
                select e.Port;
            // Return the first free port int this range
			return Enumerable.Range(startPortInternal, endportInternal - startPortInternal + 1).Except(usedPorts).FirstOrDefault();
        }
        
        public static IPAddress GetFirstIPv4Address() {
            return GetFirstIPv4Address(Dns.GetHostName());
        }

        public static IPAddress GetFirstIPv4Address(string host)
        {
            IPAddress[] addrList;
            try {
                addrList = Dns.GetHostAddresses(host);
            } catch {
                // Resolution errors are swallowed and reported as null, the same result as finding
                // no address.
                return null;
            }
            foreach (IPAddress ip in addrList)
            if ((ip.GetAddressBytes()[0] != 127) && (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
            {
                return ip;
            }
            return null;
        }
    }
}
