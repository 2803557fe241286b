// Stands in for OpenSource.UPnP.UPnPDevice (written for this project from its callers in 320,
// 424 and 316). A root device built with CreateRootDevice is published by StartDevice: its
// description, service descriptions and SOAP control URLs over HTTP (HttpListener), and SSDP
// answers to searches plus alive/byebye announcements. A device read from a description
// (UPnPDeviceFactory) carries the remote services that actions are called on.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace OpenSource.UPnP
{
    public class UPnPDevice
    {
        internal static readonly XNamespace DEVICE = "urn:schemas-upnp-org:device-1-0";
        internal static readonly XNamespace SERVICE = "urn:schemas-upnp-org:service-1-0";

        private readonly List<UPnPService> services = new List<UPnPService>();
        private readonly List<UPnPDevice> embedded = new List<UPnPDevice>();
        private readonly List<Tuple<string, string, string>> customFields = new List<Tuple<string, string, string>>();

        private HttpListener http;
        private UdpClient ssdp;
        private Timer aliveTimer;
        private int port;
        private volatile bool running;

        internal UPnPDevice()
        {
        }

        /// <summary>A new root device; SecondsTimeout is the announced max-age.</summary>
        public static UPnPDevice CreateRootDevice(int SecondsTimeout, double version, string webRoot)
        {
            return new UPnPDevice { ExpirationTimeout = SecondsTimeout, Version = version, Root = true };
        }

        #region description fields

        public string UniqueDeviceName { get; set; }
        public string SerialNumber { get; set; }
        public string FriendlyName { get; set; }
        public string Manufacturer { get; set; }
        public string ManufacturerURL { get; set; }
        public string ModelName { get; set; }
        public string ModelDescription { get; set; }
        public string ModelNumber { get; set; }
        public bool HasPresentation { get; set; }
        public string DeviceURN { get; set; }
        public Image Icon { get; set; }
        public Image Icon2 { get; set; }
        public double Version { get; private set; }
        public bool Root { get; private set; }
        /// <summary>Announced lifetime in seconds (max-age).</summary>
        public int ExpirationTimeout { get; internal set; }

        /// <summary>Where the description was read from (remote devices), or null.</summary>
        public Uri BaseURL { get; internal set; }
        public IPEndPoint RemoteEndPoint { get; internal set; }
        public IPAddress InterfaceToHost { get; internal set; }
        public UPnPDevice ParentDevice { get; internal set; }
        public UPnPDevice[] EmbeddedDevices { get { return embedded.ToArray(); } }
        public UPnPService[] Services { get { lock (services) return services.ToArray(); } }

        #endregion

        public void AddService(IUPnPService service)
        {
            AddService(service.GetUPnPService());
        }

        public void AddService(UPnPService service)
        {
            service.ParentDevice = this;
            lock (services)
                services.Add(service);
        }

        internal void addEmbedded(UPnPDevice device)
        {
            device.ParentDevice = this;
            embedded.Add(device);
        }

        /// <summary>The services whose type starts with the given URN (its version may be left off).</summary>
        public UPnPService[] GetServices(string serviceURN)
        {
            lock (services)
                return services.Where(s => s.ServiceURN != null && s.ServiceURN.StartsWith(serviceURN, StringComparison.Ordinal)).ToArray();
        }

        /// <summary>Adds an element &lt;name xmlns="ns"&gt;value&lt;/name&gt; to the device description.</summary>
        public void AddCustomFieldInDescription(string name, string value, string ns)
        {
            customFields.RemoveAll(f => f.Item1 == name && f.Item3 == ns);
            customFields.Add(Tuple.Create(name, value ?? string.Empty, ns ?? string.Empty));
        }

        /// <summary>The value of a custom description element, or null when the device has none.</summary>
        public string GetCustomFieldFromDescription(string name, string ns)
        {
            Tuple<string, string, string> field = customFields.FirstOrDefault(f => f.Item1 == name && f.Item3 == (ns ?? string.Empty));
            return field == null ? null : field.Item2;
        }

        #region publishing

        /// <summary>
        /// Serves the description and the control URLs on the given TCP port and answers SSDP
        /// searches on UDP 1900; announces the device (ssdp:alive) now and every half max-age.
        /// </summary>
        public void StartDevice(int portNumber)
        {
            if (running) return;
            if (string.IsNullOrEmpty(UniqueDeviceName))
                UniqueDeviceName = Guid.NewGuid().ToString();
            port = portNumber;

            http = new HttpListener();
            http.Prefixes.Add("http://+:" + port + "/");
            http.Start();
            running = true;
            new Thread(httpLoop) { IsBackground = true, Name = "UPnP device http " + port }.Start();

            ssdp = Ssdp.createListener(false);
            new Thread(ssdpLoop) { IsBackground = true, Name = "UPnP device ssdp" }.Start();

            int period = Math.Max(ExpirationTimeout, 2) * 500;
            aliveTimer = new Timer(_ => announce("ssdp:alive"), null, 0, period);
        }

        public void StopDevice()
        {
            if (!running) return;
            running = false;
            aliveTimer?.Dispose();
            announce("ssdp:byebye");
            try { ssdp?.Close(); } catch (Exception) { }
            try { http?.Stop(); http?.Close(); } catch (Exception) { }
        }

        private string udn { get { return "uuid:" + UniqueDeviceName; } }

        /// <summary>Each notification type with its USN: root, uuid, device type, service types.</summary>
        private IEnumerable<KeyValuePair<string, string>> notificationTypes()
        {
            yield return new KeyValuePair<string, string>("upnp:rootdevice", udn + "::upnp:rootdevice");
            yield return new KeyValuePair<string, string>(udn, udn);
            if (!string.IsNullOrEmpty(DeviceURN))
                yield return new KeyValuePair<string, string>(DeviceURN, udn + "::" + DeviceURN);
            foreach (UPnPService s in Services)
                yield return new KeyValuePair<string, string>(s.ServiceURN, udn + "::" + s.ServiceURN);
        }

        private string location(IPAddress address)
        {
            return "http://" + address + ":" + port + "/device.xml";
        }

        private void announce(string nts)
        {
            UdpClient sender = null;
            try
            {
                sender = Ssdp.createSender();
                string loc = location(Ssdp.announceAddress());
                foreach (KeyValuePair<string, string> nt in notificationTypes())
                {
                    Ssdp.send(sender, "NOTIFY * HTTP/1.1\r\n"
                        + "HOST: " + Ssdp.GROUP_ENDPOINT + "\r\n"
                        + (nts == "ssdp:alive" ? "CACHE-CONTROL: max-age=" + ExpirationTimeout + "\r\nLOCATION: " + loc + "\r\nSERVER: " + Ssdp.SERVER + "\r\n" : "")
                        + "NT: " + nt.Key + "\r\n"
                        + "NTS: " + nts + "\r\n"
                        + "USN: " + nt.Value + "\r\n\r\n", Ssdp.GROUP_ENDPOINT);
                }
            }
            catch (Exception)
            {
                // announcements are best effort
            }
            finally
            {
                sender?.Close();
            }
        }

        private void ssdpLoop()
        {
            while (running)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = ssdp.Receive(ref from);
                }
                catch (Exception)
                {
                    if (!running) return;
                    continue;
                }

                string firstLine;
                Dictionary<string, string> headers;
                if (!Ssdp.parse(data, out firstLine, out headers) || !firstLine.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase))
                    continue;
                string st;
                if (!headers.TryGetValue("ST", out st)) continue;

                foreach (KeyValuePair<string, string> nt in notificationTypes())
                {
                    if (st != "ssdp:all" && st != nt.Key) continue;
                    string response = "HTTP/1.1 200 OK\r\n"
                        + "CACHE-CONTROL: max-age=" + ExpirationTimeout + "\r\n"
                        + "EXT:\r\n"
                        + "LOCATION: " + location(Ssdp.localAddressFor(from.Address)) + "\r\n"
                        + "SERVER: " + Ssdp.SERVER + "\r\n"
                        + "ST: " + nt.Key + "\r\n"
                        + "USN: " + nt.Value + "\r\n\r\n";
                    using (UdpClient reply = new UdpClient(AddressFamily.InterNetwork))
                        Ssdp.send(reply, response, from);
                }
            }
        }

        private void httpLoop()
        {
            while (running)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = http.GetContext();
                }
                catch (Exception)
                {
                    if (!running) return;
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => handle(ctx));
            }
        }

        private void handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                string[] parts = path.Trim('/').Split('/');
                int index;
                UPnPService service = parts.Length == 2 && int.TryParse(parts[0], out index) && index >= 0 && index < Services.Length ? Services[index] : null;

                if (ctx.Request.HttpMethod == "GET" && path == "/device.xml")
                {
                    IPAddress local = ctx.Request.LocalEndPoint.Address;
                    reply(ctx, 200, "text/xml; charset=\"utf-8\"", xml(describe("http://" + local + ":" + port + "/")));
                }
                else if (ctx.Request.HttpMethod == "GET" && service != null && parts[1] == "scpd.xml")
                {
                    reply(ctx, 200, "text/xml; charset=\"utf-8\"", xml(describeService(service)));
                }
                else if (ctx.Request.HttpMethod == "GET" && parts.Length == 2 && parts[0] == "icon")
                {
                    Image icon = parts[1] == "0.png" ? Icon : parts[1] == "1.png" ? Icon2 : null;
                    if (icon == null) { reply(ctx, 404, "text/plain", new byte[0]); return; }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        icon.Save(ms, ImageFormat.Png);
                        reply(ctx, 200, "image/png", ms.ToArray());
                    }
                }
                else if (ctx.Request.HttpMethod == "POST" && service != null && parts[1] == "control")
                {
                    control(ctx, service);
                }
                else
                {
                    reply(ctx, 404, "text/plain", Encoding.ASCII.GetBytes("not found"));
                }
            }
            catch (Exception)
            {
                try { reply(ctx, 500, "text/plain", new byte[0]); } catch (Exception) { }
            }
        }

        /// <summary>SOAP action call: arguments by element name, result or UPnPError fault.</summary>
        private void control(HttpListenerContext ctx, UPnPService service)
        {
            string action = null;
            try
            {
                XElement call;
                using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    call = XDocument.Parse(reader.ReadToEnd()).Root.Element(UPnPService.SOAP_ENV + "Body").Elements().First();
                action = call.Name.LocalName;
                Dictionary<string, object> args = call.Elements().ToDictionary(e => e.Name.LocalName, e => (object)e.Value);

                object result = service.invokeLocal(action, args, ctx.Request.RemoteEndPoint, ctx.Request.LocalEndPoint);

                XNamespace u = service.ServiceURN;
                XElement response = new XElement(u + (action + "Response"), new XAttribute(XNamespace.Xmlns + "u", u));
                if (result != null || service.GetAction(action).ArgumentList.Any(a => a.Direction == "out"))
                    response.Add(new XElement(service.returnArgumentNameOf(action), UPnPService.toText(result)));
                reply(ctx, 200, "text/xml; charset=\"utf-8\"", xml(envelope(response)));
            }
            catch (Exception ex)
            {
                UPnPCustomException upnp = ex as UPnPCustomException ?? new UPnPCustomException(501, "Action Failed: " + ex.Message);
                XElement fault = new XElement(UPnPService.SOAP_ENV + "Fault",
                    new XElement("faultcode", "s:Client"),
                    new XElement("faultstring", "UPnPError"),
                    new XElement("detail",
                        new XElement(UPnPService.CONTROL + "UPnPError",
                            new XElement(UPnPService.CONTROL + "errorCode", upnp.ErrorCode),
                            new XElement(UPnPService.CONTROL + "errorDescription", upnp.ErrorDescription))));
                reply(ctx, 500, "text/xml; charset=\"utf-8\"", xml(envelope(fault)));
            }
        }

        private static XDocument envelope(XElement bodyContent)
        {
            return new XDocument(new XElement(UPnPService.SOAP_ENV + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", UPnPService.SOAP_ENV),
                new XAttribute(UPnPService.SOAP_ENV + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                new XElement(UPnPService.SOAP_ENV + "Body", bodyContent)));
        }

        private static byte[] xml(XDocument doc)
        {
            return new UTF8Encoding(false).GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + doc.ToString(SaveOptions.DisableFormatting));
        }

        private static void reply(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.Headers["EXT"] = "";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.OutputStream.Close();
        }

        #endregion

        #region description XML

        internal XDocument describe(string urlBase)
        {
            XElement device = new XElement(DEVICE + "device",
                new XElement(DEVICE + "deviceType", DeviceURN),
                new XElement(DEVICE + "friendlyName", FriendlyName),
                new XElement(DEVICE + "manufacturer", Manufacturer),
                new XElement(DEVICE + "manufacturerURL", ManufacturerURL),
                new XElement(DEVICE + "modelDescription", ModelDescription),
                new XElement(DEVICE + "modelName", ModelName),
                new XElement(DEVICE + "modelNumber", ModelNumber),
                new XElement(DEVICE + "serialNumber", SerialNumber),
                new XElement(DEVICE + "UDN", udn));
            if (Icon != null || Icon2 != null)
            {
                XElement icons = new XElement(DEVICE + "iconList");
                int i = 0;
                foreach (Image icon in new[] { Icon, Icon2 })
                {
                    if (icon != null)
                        icons.Add(new XElement(DEVICE + "icon",
                            new XElement(DEVICE + "mimetype", "image/png"),
                            new XElement(DEVICE + "width", icon.Width),
                            new XElement(DEVICE + "height", icon.Height),
                            new XElement(DEVICE + "depth", 32),
                            new XElement(DEVICE + "url", "/icon/" + i + ".png")));
                    i++;
                }
                device.Add(icons);
            }
            UPnPService[] list = Services;
            device.Add(new XElement(DEVICE + "serviceList", list.Select((s, i) => new XElement(DEVICE + "service",
                new XElement(DEVICE + "serviceType", s.ServiceURN),
                new XElement(DEVICE + "serviceId", s.ServiceID),
                new XElement(DEVICE + "SCPDURL", "/" + i + "/scpd.xml"),
                new XElement(DEVICE + "controlURL", "/" + i + "/control"),
                new XElement(DEVICE + "eventSubURL", "/" + i + "/event")))));
            foreach (Tuple<string, string, string> field in customFields)
                device.Add(new XElement(XNamespace.Get(field.Item3) + field.Item1, field.Item2));

            return new XDocument(new XElement(DEVICE + "root",
                new XElement(DEVICE + "specVersion", new XElement(DEVICE + "major", 1), new XElement(DEVICE + "minor", 0)),
                new XElement(DEVICE + "URLBase", urlBase),
                device));
        }

        private static XDocument describeService(UPnPService service)
        {
            return new XDocument(new XElement(SERVICE + "scpd",
                new XElement(SERVICE + "specVersion", new XElement(SERVICE + "major", 1), new XElement(SERVICE + "minor", 0)),
                new XElement(SERVICE + "actionList", service.GetActions().Select(a => new XElement(SERVICE + "action",
                    new XElement(SERVICE + "name", a.Name),
                    new XElement(SERVICE + "argumentList", a.ArgumentList.Select(arg => new XElement(SERVICE + "argument",
                        new XElement(SERVICE + "name", arg.Name),
                        new XElement(SERVICE + "direction", arg.Direction)))))))));
        }

        /// <summary>A (remote) device from a description document read from location.</summary>
        internal static UPnPDevice parse(XDocument doc, Uri location)
        {
            XElement root = doc.Root;
            string urlBase = (string)root.Element(DEVICE + "URLBase");
            Uri baseUrl = string.IsNullOrEmpty(urlBase) ? location : new Uri(urlBase);
            return parseDevice(root.Element(DEVICE + "device"), baseUrl, true);
        }

        private static UPnPDevice parseDevice(XElement e, Uri baseUrl, bool root)
        {
            string udnText = (string)e.Element(DEVICE + "UDN") ?? string.Empty;
            UPnPDevice d = new UPnPDevice
            {
                Root = root,
                BaseURL = baseUrl,
                DeviceURN = (string)e.Element(DEVICE + "deviceType"),
                FriendlyName = (string)e.Element(DEVICE + "friendlyName"),
                Manufacturer = (string)e.Element(DEVICE + "manufacturer"),
                ManufacturerURL = (string)e.Element(DEVICE + "manufacturerURL"),
                ModelDescription = (string)e.Element(DEVICE + "modelDescription"),
                ModelName = (string)e.Element(DEVICE + "modelName"),
                ModelNumber = (string)e.Element(DEVICE + "modelNumber"),
                SerialNumber = (string)e.Element(DEVICE + "serialNumber"),
                UniqueDeviceName = udnText.StartsWith("uuid:", StringComparison.OrdinalIgnoreCase) ? udnText.Substring(5) : udnText
            };
            XElement serviceList = e.Element(DEVICE + "serviceList");
            if (serviceList != null)
                foreach (XElement s in serviceList.Elements(DEVICE + "service"))
                    d.AddService(new UPnPService((string)s.Element(DEVICE + "serviceType"), (string)s.Element(DEVICE + "serviceId"),
                        (string)s.Element(DEVICE + "controlURL"), (string)s.Element(DEVICE + "SCPDURL")));
            XElement deviceList = e.Element(DEVICE + "deviceList");
            if (deviceList != null)
                foreach (XElement child in deviceList.Elements(DEVICE + "device"))
                    d.addEmbedded(parseDevice(child, baseUrl, false));
            // every element outside the UPnP device namespace is a custom field
            foreach (XElement field in e.Elements().Where(x => x.Name.Namespace != DEVICE))
                d.customFields.Add(Tuple.Create(field.Name.LocalName, field.Value, field.Name.NamespaceName));
            return d;
        }

        internal IEnumerable<UPnPDevice> selfAndEmbedded()
        {
            yield return this;
            foreach (UPnPDevice child in embedded)
                foreach (UPnPDevice d in child.selfAndEmbedded())
                    yield return d;
        }

        #endregion

        public override string ToString()
        {
            return FriendlyName + " (" + UniqueDeviceName + ")";
        }
    }
}
