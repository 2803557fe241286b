// Stands in for OpenSource.UPnP.UPnPSmartControlPoint (written for this project from its caller
// 320 OcccDiscovery): finds devices of one type by SSDP search and announcements, reads their
// descriptions and reports each device once when it appears and when it says goodbye.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace OpenSource.UPnP
{
    public class UPnPSmartControlPoint
    {
        public delegate void DeviceHandler(UPnPSmartControlPoint sender, UPnPDevice device);
        public delegate void ServiceHandler(UPnPSmartControlPoint sender, UPnPService service);

        public event DeviceHandler OnAddedDevice;
        public event DeviceHandler OnRemovedDevice;

        private readonly string filter;
        private readonly UdpClient searchSocket;
        private readonly UdpClient notifySocket;
        // root UDN -> devices reported for it (null while its description is being read)
        private readonly Dictionary<string, List<UPnPDevice>> known = new Dictionary<string, List<UPnPDevice>>();

        public UPnPSmartControlPoint() : this(null, null, "upnp:rootdevice")
        {
        }

        public UPnPSmartControlPoint(DeviceHandler OnAddedDeviceSink) : this(OnAddedDeviceSink, null, "upnp:rootdevice")
        {
        }

        /// <summary>
        /// Searches at once for devices of type DevicePartialMatchFilter (a device URN, "ssdp:all"
        /// or "upnp:rootdevice") and keeps listening for announcements.
        /// </summary>
        public UPnPSmartControlPoint(DeviceHandler OnAddedDeviceSink, ServiceHandler OnAddedServiceSink, string DevicePartialMatchFilter)
        {
            filter = string.IsNullOrEmpty(DevicePartialMatchFilter) ? "upnp:rootdevice" : DevicePartialMatchFilter;
            if (OnAddedDeviceSink != null)
                OnAddedDevice += OnAddedDeviceSink;

            searchSocket = Ssdp.createSender();
            new Thread(() => receiveLoop(searchSocket)) { IsBackground = true, Name = "UPnP control point search" }.Start();
            try
            {
                notifySocket = Ssdp.createListener(true);
                new Thread(() => receiveLoop(notifySocket)) { IsBackground = true, Name = "UPnP control point notify" }.Start();
            }
            catch (SocketException)
            {
                // port 1900 not available: searches still find devices, announcements are missed
            }
            Rescan();
        }

        /// <summary>Sends the search to the SSDP multicast group again.</summary>
        public void Rescan()
        {
            Ssdp.send(searchSocket, Ssdp.search(filter, Ssdp.GROUP_ENDPOINT), Ssdp.GROUP_ENDPOINT);
        }

        /// <summary>Sends the search to one host only.</summary>
        public void UnicastSearch(IPAddress address)
        {
            IPEndPoint to = new IPEndPoint(address, Ssdp.PORT);
            Ssdp.send(searchSocket, Ssdp.search(filter, to), to);
        }

        /// <summary>Forgets the root device, so its next answer reports it again.</summary>
        public void ForceDisposeDevice(UPnPDevice device)
        {
            while (device.ParentDevice != null) device = device.ParentDevice;
            lock (known)
                known.Remove(device.UniqueDeviceName);
        }

        public void Dispose()
        {
            try { searchSocket.Close(); } catch (Exception) { }
            try { notifySocket?.Close(); } catch (Exception) { }
        }

        private void receiveLoop(UdpClient socket)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = socket.Receive(ref from);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    if (socket.Client == null) return;
                    continue;
                }

                string firstLine;
                Dictionary<string, string> headers;
                if (!Ssdp.parse(data, out firstLine, out headers)) continue;
                string usn, location, type;
                headers.TryGetValue("USN", out usn);
                headers.TryGetValue("LOCATION", out location);
                if (usn == null) continue;
                string rootUdn = usn.Split(new[] { "::" }, StringSplitOptions.None)[0];
                if (rootUdn.StartsWith("uuid:", StringComparison.OrdinalIgnoreCase)) rootUdn = rootUdn.Substring(5);

                if (firstLine.StartsWith("HTTP/1.1 200", StringComparison.Ordinal) || firstLine.StartsWith("HTTP/1.0 200", StringComparison.Ordinal))
                {
                    headers.TryGetValue("ST", out type);
                    found(rootUdn, type, location, maxAge(headers), from);
                }
                else if (firstLine.StartsWith("NOTIFY", StringComparison.OrdinalIgnoreCase))
                {
                    string nts;
                    headers.TryGetValue("NT", out type);
                    headers.TryGetValue("NTS", out nts);
                    if (nts == "ssdp:alive")
                        found(rootUdn, type, location, maxAge(headers), from);
                    else if (nts == "ssdp:byebye")
                        gone(rootUdn);
                }
            }
        }

        private static int maxAge(Dictionary<string, string> headers)
        {
            string cache;
            int age;
            if (headers.TryGetValue("CACHE-CONTROL", out cache))
            {
                string value = cache.Split(',').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("max-age", StringComparison.OrdinalIgnoreCase));
                if (value != null && int.TryParse(value.Substring(value.IndexOf('=') + 1).Trim(), out age))
                    return age;
            }
            return 1800;
        }

        private bool matches(UPnPDevice d)
        {
            return filter == "ssdp:all" || filter == "upnp:rootdevice" && d.Root || d.DeviceURN == filter
                || d.Services.Any(s => s.ServiceURN == filter);
        }

        private void found(string rootUdn, string type, string location, int maxAge, IPEndPoint from)
        {
            Uri url;
            if (location == null || !Uri.TryCreate(location, UriKind.Absolute, out url)) return;
            // only answers and announcements that can concern the searched type are followed
            if (filter != "ssdp:all" && filter != "upnp:rootdevice" && type != filter && type != "upnp:rootdevice") return;
            lock (known)
            {
                if (known.ContainsKey(rootUdn)) return;
                known[rootUdn] = null;
            }

            new UPnPDeviceFactory(url, maxAge, (factory, root, u) =>
            {
                List<UPnPDevice> hits = root.selfAndEmbedded().Where(matches).ToList();
                lock (known)
                {
                    if (!known.ContainsKey(rootUdn)) return;
                    known[rootUdn] = hits;
                }
                foreach (UPnPDevice d in hits)
                    OnAddedDevice?.Invoke(this, d);
            }, (factory, u, e, msg) =>
            {
                lock (known)
                    known.Remove(rootUdn);
            }, Ssdp.localAddressFor(from.Address), null);
        }

        private void gone(string rootUdn)
        {
            List<UPnPDevice> devices;
            lock (known)
            {
                if (!known.TryGetValue(rootUdn, out devices)) return;
                known.Remove(rootUdn);
            }
            if (devices != null)
                foreach (UPnPDevice d in devices)
                    OnRemovedDevice?.Invoke(this, d);
        }
    }
}
