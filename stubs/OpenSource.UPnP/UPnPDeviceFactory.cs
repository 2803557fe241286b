// Stands in for OpenSource.UPnP.UPnPDeviceFactory (written for this project from its callers in
// 316 and the control point): reads a device description (and its service descriptions) over
// HTTP on a worker thread and hands back the device.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace OpenSource.UPnP
{
    public class UPnPDeviceFactory
    {
        public delegate void UPnPDeviceHandler(UPnPDeviceFactory sender, UPnPDevice device, Uri URL);
        public delegate void UPnPDeviceFailedHandler(UPnPDeviceFactory sender, Uri URL, Exception e, string message);

        internal const int TIMEOUT_MS = 10000;

        /// <summary>
        /// Starts reading the description at url; exactly one of the handlers is called, on a
        /// worker thread. The failure message is empty unless the description itself was wrong.
        /// </summary>
        public UPnPDeviceFactory(Uri url, int maxSecondTimeout, UPnPDeviceHandler deviceCB, UPnPDeviceFailedHandler failedCB, IPAddress localInterface, string tag)
        {
            Tag = tag;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                UPnPDevice device;
                try
                {
                    device = load(url, maxSecondTimeout, localInterface);
                }
                catch (Exception ex)
                {
                    failedCB?.Invoke(this, url, ex, ex is FormatException ? ex.Message : string.Empty);
                    return;
                }
                deviceCB?.Invoke(this, device, url);
            });
        }

        public string Tag { get; private set; }

        internal static UPnPDevice load(Uri url, int maxAge, IPAddress localInterface)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Parse(get(url));
            }
            catch (System.Xml.XmlException ex)
            {
                throw new FormatException("invalid device description at " + url + ": " + ex.Message, ex);
            }
            if (doc.Root == null || doc.Root.Element(UPnPDevice.DEVICE + "device") == null)
                throw new FormatException("no device in the description at " + url);

            UPnPDevice device = UPnPDevice.parse(doc, url);
            IPAddress host;
            IPAddress.TryParse(url.Host, out host);
            foreach (UPnPDevice d in device.selfAndEmbedded())
            {
                d.ExpirationTimeout = maxAge;
                d.InterfaceToHost = localInterface;
                d.RemoteEndPoint = host == null ? null : new IPEndPoint(host, url.Port);
                foreach (UPnPService s in d.Services)
                    readActions(s);
            }
            return device;
        }

        /// <summary>Reads the action names and arguments from the service description, if it has one.</summary>
        private static void readActions(UPnPService service)
        {
            if (string.IsNullOrEmpty(service.SCPDURL)) return;
            try
            {
                XDocument scpd = XDocument.Parse(get(new Uri(service.ParentDevice.BaseURL, service.SCPDURL)));
                foreach (XElement a in scpd.Descendants(UPnPDevice.SERVICE + "action"))
                {
                    UPnPArgument[] args = a.Descendants(UPnPDevice.SERVICE + "argument").Select(arg =>
                        new UPnPArgument((string)arg.Element(UPnPDevice.SERVICE + "name"), null)
                        {
                            Direction = (string)arg.Element(UPnPDevice.SERVICE + "direction") ?? "in"
                        }).ToArray();
                    service.addRemoteAction(new UPnPAction((string)a.Element(UPnPDevice.SERVICE + "name"), args));
                }
            }
            catch (Exception)
            {
                // without a service description the actions stay unknown; they can still be called
            }
        }

        private static string get(Uri url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = TIMEOUT_MS;
            req.ReadWriteTimeout = TIMEOUT_MS;
            req.Proxy = null;
            using (WebResponse rsp = req.GetResponse())
            using (StreamReader reader = new StreamReader(rsp.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
