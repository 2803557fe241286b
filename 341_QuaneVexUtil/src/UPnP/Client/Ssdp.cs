// The SSDP side of 341's UPnP client (UPnPControlPoint, MessageInfo, DeviceInfo, the unsubscribers,
// DeviceCreationException and the UPnPClientDevice members that UPnPInternalSmartControlPoint and
// UPnPClientDeviceFactory call): M-SEARCH over UDP multicast 239.255.255.250:1900 (IPv4) / [ff02::c]:1900 (IPv6), answers and
// NOTIFY messages handed to observers as MessageInfo, the device description parsed from its XML.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace QuaneVex.Util.UPnP.Client
{
    /// <summary>One SSDP message: a search response or a NOTIFY (ssdp:alive / ssdp:byebye).</summary>
    public class MessageInfo
    {
        public enum Actions { Notify, SearchResponse }

        public Actions Action { get; set; }
        /// <summary>NT of a NOTIFY, ST of a search response.</summary>
        public string SearchTarget { get; set; } = string.Empty;
        public string USN { get; set; } = string.Empty;
        public bool IsAlive { get; set; }
        public Uri Location { get; set; }
        public int MaxAge { get; set; }
        public IPEndPoint LocalEndPoint { get; set; }
        public IPEndPoint RemoteEndPoint { get; set; }

        /// <summary>Parses the HTTP-over-UDP text of an SSDP datagram; null for M-SEARCH requests and junk.</summary>
        public static MessageInfo Parse(string text, IPEndPoint local, IPEndPoint remote)
        {
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lines.Length == 0)
                return null;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            var info = new MessageInfo { LocalEndPoint = local, RemoteEndPoint = remote };
            if (lines[0].StartsWith("NOTIFY", StringComparison.OrdinalIgnoreCase))
            {
                info.Action = Actions.Notify;
                info.SearchTarget = headers.GetValueOrDefault("NT") ?? string.Empty;
                info.IsAlive = !string.Equals(headers.GetValueOrDefault("NTS"), "ssdp:byebye", StringComparison.OrdinalIgnoreCase);
            }
            else if (lines[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
            {
                info.Action = Actions.SearchResponse;
                info.SearchTarget = headers.GetValueOrDefault("ST") ?? string.Empty;
                info.IsAlive = true;
            }
            else
            {
                return null;
            }
            info.USN = headers.GetValueOrDefault("USN") ?? string.Empty;
            if (headers.TryGetValue("LOCATION", out var location) && Uri.TryCreate(location, UriKind.Absolute, out var uri))
                info.Location = uri;
            var cacheControl = headers.GetValueOrDefault("CACHE-CONTROL") ?? string.Empty;
            int idx = cacheControl.IndexOf("max-age", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0 && int.TryParse(new string(cacheControl.Substring(idx + 7).TrimStart(' ', '=').TakeWhile(char.IsDigit).ToArray()), out var maxAge))
                info.MaxAge = maxAge;
            // An alive message without a location cannot be turned into a device.
            if (info.IsAlive && info.Location == null)
                return null;
            return info;
        }
    }

    /// <summary>Table entry of UPnPInternalSmartControlPoint; Device stays null while creation is pending.</summary>
    internal class DeviceInfo
    {
        public UPnPClientDevice Device;
        public string UDN;
        public DateTime NotifyTime;
        public Uri BaseURL;
        public int MaxAge;
        public IPEndPoint LocalEP;
        public IPEndPoint SourceEP;
        public Uri PendingBaseURL;
        public int PendingMaxAge;
        public IPEndPoint PendingLocalEP;
        public IPEndPoint PendingSourceEP;
    }

    /// <summary>Removes its observer from the observer list when disposed.</summary>
    internal class Unsubscriber<T> : IDisposable
    {
        private readonly List<IObserver<T>> observers;
        private readonly IObserver<T> observer;

        public Unsubscriber(List<IObserver<T>> observers, IObserver<T> observer)
        {
            this.observers = observers;
            this.observer = observer;
        }

        public void Dispose()
        {
            lock (observers)
                observers.Remove(observer);
        }
    }

    internal sealed class MessageInfoUnsubscriber : Unsubscriber<MessageInfo>
    {
        public MessageInfoUnsubscriber(List<IObserver<MessageInfo>> observers, IObserver<MessageInfo> observer)
            : base(observers, observer) { }
    }

    internal sealed class UPnPClientDeviceUnsubscriber : Unsubscriber<UPnPClientDevice>
    {
        public UPnPClientDeviceUnsubscriber(List<IObserver<UPnPClientDevice>> observers, IObserver<UPnPClientDevice> observer)
            : base(observers, observer) { }
    }

    /// <summary>Raised to factory observers when a device description could not be fetched or parsed.</summary>
    public class DeviceCreationException : Exception
    {
        public string InternalDeviceId { get; }

        public DeviceCreationException(string internalDeviceId, string message) : base(message)
        {
            InternalDeviceId = internalDeviceId;
        }

        public DeviceCreationException(string internalDeviceId, string message, Exception inner) : base(message, inner)
        {
            InternalDeviceId = internalDeviceId;
        }
    }

    /// <summary>
    /// Generic SSDP control point: sends M-SEARCH on the chosen IP families and reports every
    /// answer (and NOTIFY seen on the search sockets) to its observers.
    /// </summary>
    internal class UPnPControlPoint : IObservable<MessageInfo>
    {
        private static readonly IPEndPoint MulticastV4 = new(IPAddress.Parse("239.255.255.250"), 1900);
        private static readonly IPEndPoint MulticastV6 = new(IPAddress.Parse("ff02::c"), 1900);

        /// <summary>How long one search listens for answers (the MX value plus one second).</summary>
        public int SearchSeconds { get; set; } = 3;

        private readonly List<IObserver<MessageInfo>> observers = new();

        public IDisposable Subscribe(IObserver<MessageInfo> observer)
        {
            lock (observers)
            {
                if (!observers.Contains(observer))
                    observers.Add(observer);
            }
            return new MessageInfoUnsubscriber(observers, observer);
        }

        /// <summary>Starts a search and returns at once; answers arrive through the observers.</summary>
        public void FindDevices(NetworkProtocols protocols, string searchTarget)
        {
            _ = FindDevicesAsync(protocols, searchTarget);
        }

        /// <summary>Completes when the search window has closed.</summary>
        public async Task FindDevicesAsync(NetworkProtocols protocols, string searchTarget)
        {
            var searches = new List<Task>();
            if ((protocols & NetworkProtocols.InterNetworkV4) != 0)
                searches.Add(SearchAsync(AddressFamily.InterNetwork, MulticastV4, "239.255.255.250:1900", searchTarget));
            if ((protocols & NetworkProtocols.InterNetworkV6) != 0 && Socket.OSSupportsIPv6)
                searches.Add(SearchAsync(AddressFamily.InterNetworkV6, MulticastV6, "[FF02::C]:1900", searchTarget));
            await Task.WhenAll(searches);
        }

        private async Task SearchAsync(AddressFamily family, IPEndPoint target, string host, string searchTarget)
        {
            try
            {
                using var client = new UdpClient(family);
                var request = "M-SEARCH * HTTP/1.1\r\n" +
                              $"HOST: {host}\r\n" +
                              "MAN: \"ssdp:discover\"\r\n" +
                              $"MX: {Math.Max(1, SearchSeconds - 1)}\r\n" +
                              $"ST: {searchTarget}\r\n\r\n";
                var bytes = Encoding.ASCII.GetBytes(request);
                await client.SendAsync(bytes, bytes.Length, target);
                var local = (IPEndPoint)client.Client.LocalEndPoint;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(SearchSeconds));
                while (!cts.IsCancellationRequested)
                {
                    UdpReceiveResult result;
                    try
                    {
                        result = await client.ReceiveAsync(cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    var info = MessageInfo.Parse(Encoding.UTF8.GetString(result.Buffer), local, result.RemoteEndPoint);
                    if (info != null)
                        Notify(info);
                }
            }
            catch (SocketException)
            {
                // No route for this family (e.g. no IPv6 multicast): nothing found on it.
            }
        }

        private void Notify(MessageInfo info)
        {
            List<IObserver<MessageInfo>> copy;
            lock (observers)
                copy = observers.ToList();
            foreach (var observer in copy)
                observer.OnNext(info);
        }
    }

    public partial class UPnPClientDevice
    {
        /// <summary>Key in the control point's table (USN, or endpoint_USN with ExplicitDevices).</summary>
        public string InternalDeviceId { get; set; }
        public UPnPClientDevice ParentDevice { get; set; }
        public List<UPnPClientDevice> EmbeddedDevices { get; } = new();
        public string LocationURL { get; set; }
        public int ExpirationTimeout { get; set; }
        public IPAddress LocalAddress { get; set; }
        public string DeviceType { get; set; }
        public string FriendlyName { get; set; }
        public string Manufacturer { get; set; }
        public string ModelName { get; set; }
        public string UniqueDeviceName { get; set; }
        public bool IsRemoved { get; private set; }

        /// <summary>Told by the control point that the device left the table.</summary>
        internal void Removed()
        {
            IsRemoved = true;
        }

        /// <summary>
        /// Builds the root device from a UPnP device description (urn:schemas-upnp-org:device-1-0).
        /// Null when the XML has no device element.
        /// </summary>
        public static Task<UPnPClientDevice> Parse(string xml, Uri location, IPAddress localAddr, string internalDeviceId)
        {
            var doc = XDocument.Parse(xml);
            var root = doc.Root;
            if (root == null)
                return Task.FromResult<UPnPClientDevice>(null);
            XNamespace ns = root.Name.Namespace;
            var specVersion = root.Element(ns + "specVersion");
            var deviceElement = root.Element(ns + "device");
            if (deviceElement == null)
                return Task.FromResult<UPnPClientDevice>(null);
            var device = FromElement(deviceElement, ns, null);
            device.Location = location;
            device.LocalAddress = localAddr;
            device.InternalDeviceId = internalDeviceId;
            if (specVersion != null &&
                int.TryParse(specVersion.Element(ns + "major")?.Value, out var major) &&
                int.TryParse(specVersion.Element(ns + "minor")?.Value, out var minor))
            {
                device.Version = new Version(major, minor);
            }
            return Task.FromResult(device);
        }

        private static UPnPClientDevice FromElement(XElement element, XNamespace ns, UPnPClientDevice parent)
        {
            var device = new UPnPClientDevice
            {
                ParentDevice = parent,
                DeviceType = element.Element(ns + "deviceType")?.Value,
                FriendlyName = element.Element(ns + "friendlyName")?.Value,
                Manufacturer = element.Element(ns + "manufacturer")?.Value,
                ModelName = element.Element(ns + "modelName")?.Value,
                UniqueDeviceName = element.Element(ns + "UDN")?.Value,
            };
            device.USN = device.UniqueDeviceName;
            var children = element.Element(ns + "deviceList")?.Elements(ns + "device") ?? Enumerable.Empty<XElement>();
            foreach (var child in children)
                device.EmbeddedDevices.Add(FromElement(child, ns, device));
            return device;
        }
    }
}
