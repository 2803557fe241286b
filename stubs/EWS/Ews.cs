// stubs/EWS: replacement for the EWS Managed API (Microsoft.Exchange.WebServices.Data), which no
// package registry serves in the generation 205 (MailRobotAgent) was written for. Only the members
// 205 calls are here, written from its calls. They do the real work: ExchangeService sends EWS SOAP
// requests (FindItem, GetItem, GetAttachment, DeleteItem) over HTTP to the Url or to the EwsUrl that
// POX Autodiscover names, with basic/NTLM (WebCredentials) or bearer (OAuthCredentials) login and
// ExchangeImpersonation. Errors the server reports in a response message, and failed HTTP requests
// (the caller looks for "401" there), come back as ServiceResponseException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1, Exchange2016 }

    public enum WellKnownFolderName { Inbox }

    public enum DeleteMode { HardDelete, SoftDelete, MoveToDeletedItems }

    public enum BasePropertySet { IdOnly, FirstClassProperties }

    public enum ConnectingIdType { PrincipalName, SID, SmtpAddress }

    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message) { }

        public ServiceResponseException(string message, Exception inner) : base(message, inner) { }
    }

    public abstract class ExchangeCredentials
    {
        internal abstract void Apply(HttpWebRequest request);
    }

    public sealed class WebCredentials : ExchangeCredentials
    {
        private readonly NetworkCredential credential;

        public WebCredentials(string username, string password) { credential = new NetworkCredential(username, password); }

        public WebCredentials(string username, string password, string domain) { credential = new NetworkCredential(username, password, domain); }

        internal override void Apply(HttpWebRequest request) { request.Credentials = credential; }
    }

    public sealed class OAuthCredentials : ExchangeCredentials
    {
        private readonly string token;

        public OAuthCredentials(string token) { this.token = token; }

        internal override void Apply(HttpWebRequest request) { request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token; }
    }

    public sealed class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }

        public ConnectingIdType IdType { get; }
        public string Id { get; }
    }

    /// <summary>A property by its EWS field URI.</summary>
    public sealed class PropertyDefinition
    {
        internal PropertyDefinition(string fieldUri) { FieldUri = fieldUri; }

        internal string FieldUri { get; }
    }

    public class ItemSchema
    {
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition("item:DateTimeReceived");
        public static readonly PropertyDefinition Subject = new PropertyDefinition("item:Subject");
        public static readonly PropertyDefinition Body = new PropertyDefinition("item:Body");
        public static readonly PropertyDefinition Attachments = new PropertyDefinition("item:Attachments");
    }

    public class EmailMessageSchema : ItemSchema
    {
        public static readonly PropertyDefinition From = new PropertyDefinition("message:From");
        public static readonly PropertyDefinition Sender = new PropertyDefinition("message:Sender");
        public static readonly PropertyDefinition ToRecipients = new PropertyDefinition("message:ToRecipients");
    }

    public sealed class PropertySet
    {
        private readonly BasePropertySet basePropertySet;
        private readonly PropertyDefinition[] additional;

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] additionalProperties)
        {
            this.basePropertySet = basePropertySet;
            additional = additionalProperties ?? new PropertyDefinition[0];
        }

        public PropertySet(params PropertyDefinition[] additionalProperties) : this(BasePropertySet.IdOnly, additionalProperties) { }

        internal XElement toShape(XName name)
        {
            XElement shape = new XElement(name, new XElement(Ews.T + "BaseShape", basePropertySet.ToString()));
            if (additional.Length > 0)
                shape.Add(new XElement(Ews.T + "AdditionalProperties", additional.Select(p => new XElement(Ews.T + "FieldURI", new XAttribute("FieldURI", p.FieldUri)))));
            return shape;
        }
    }

    public sealed class ItemView
    {
        public ItemView(int pageSize) { PageSize = pageSize; }

        public int PageSize { get; set; }
        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; }
    }

    public abstract class SearchFilter
    {
        internal abstract XElement toXml();

        public abstract class RelationalFilter : SearchFilter
        {
            private readonly string name;
            private readonly PropertyDefinition property;
            private readonly object value;

            protected RelationalFilter(string name, PropertyDefinition property, object value)
            {
                this.name = name;
                this.property = property;
                this.value = value;
            }

            internal override XElement toXml()
            {
                string constant = value is DateTime ? ((DateTime)value).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") : Convert.ToString(value);
                return new XElement(Ews.T + name, new XElement(Ews.T + "FieldURI", new XAttribute("FieldURI", property.FieldUri)),
                    new XElement(Ews.T + "FieldURIOrConstant", new XElement(Ews.T + "Constant", new XAttribute("Value", constant))));
            }
        }

        public sealed class IsGreaterThanOrEqualTo : RelationalFilter
        {
            public IsGreaterThanOrEqualTo(PropertyDefinition property, object value) : base("IsGreaterThanOrEqualTo", property, value) { }
        }

        public sealed class IsLessThanOrEqualTo : RelationalFilter
        {
            public IsLessThanOrEqualTo(PropertyDefinition property, object value) : base("IsLessThanOrEqualTo", property, value) { }
        }
    }

    public sealed class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        internal FindItemsResults(IList<TItem> items, bool moreAvailable)
        {
            Items = new Collection<TItem>(items);
            MoreAvailable = moreAvailable;
        }

        public Collection<TItem> Items { get; }
        public bool MoreAvailable { get; }

        public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class EmailAddress
    {
        internal EmailAddress(XElement mailbox)
        {
            Name = (string)mailbox?.Element(Ews.T + "Name");
            Address = (string)mailbox?.Element(Ews.T + "EmailAddress");
        }

        public string Name { get; }
        public string Address { get; }
    }

    public sealed class EmailAddressCollection : IEnumerable<EmailAddress>
    {
        private readonly List<EmailAddress> addresses;

        internal EmailAddressCollection(IEnumerable<EmailAddress> addresses) { this.addresses = addresses.ToList(); }

        public int Count => addresses.Count;
        public EmailAddress this[int index] => addresses[index];

        public IEnumerator<EmailAddress> GetEnumerator() => addresses.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class MessageBody
    {
        internal MessageBody(string text) { Text = text; }

        public string Text { get; }
    }

    public class Attachment
    {
        internal Attachment(ExchangeService service, XElement xml)
        {
            Service = service;
            Id = (string)xml.Element(Ews.T + "AttachmentId")?.Attribute("Id");
            Name = (string)xml.Element(Ews.T + "Name");
            ContentType = (string)xml.Element(Ews.T + "ContentType") ?? string.Empty;
        }

        internal ExchangeService Service { get; }
        public string Id { get; }
        public string Name { get; }
        public string ContentType { get; }
    }

    public sealed class FileAttachment : Attachment
    {
        internal FileAttachment(ExchangeService service, XElement xml) : base(service, xml) { }

        /// <summary>Writes the attachment's content (GetAttachment) into the stream.</summary>
        public void Load(Stream stream)
        {
            byte[] content = Service.getAttachmentContent(Id);
            stream.Write(content, 0, content.Length);
        }
    }

    public sealed class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> attachments;

        internal AttachmentCollection(IEnumerable<Attachment> attachments) { this.attachments = attachments.ToList(); }

        public int Count => attachments.Count;

        public IEnumerator<Attachment> GetEnumerator() => attachments.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Item
    {
        /// <summary>The item as the server last returned it; Load merges newly read properties in.</summary>
        protected XElement xml;

        internal Item(ExchangeService service, XElement xml)
        {
            Service = service;
            this.xml = xml;
            Id = (string)xml.Element(Ews.T + "ItemId")?.Attribute("Id");
        }

        internal ExchangeService Service { get; }
        public string Id { get; }

        public string Subject => (string)xml.Element(Ews.T + "Subject");

        public MessageBody Body => xml.Element(Ews.T + "Body") == null ? null : new MessageBody((string)xml.Element(Ews.T + "Body"));

        public DateTime DateTimeReceived => XmlConvert.ToDateTime((string)xml.Element(Ews.T + "DateTimeReceived"), XmlDateTimeSerializationMode.Local);

        public AttachmentCollection Attachments => new AttachmentCollection((xml.Element(Ews.T + "Attachments")?.Elements() ?? Enumerable.Empty<XElement>())
            .Select(a => a.Name.LocalName == "FileAttachment" ? new FileAttachment(Service, a) : new Attachment(Service, a)));

        /// <summary>Reads the properties of the set (GetItem).</summary>
        public void Load(PropertySet propertySet)
        {
            foreach (XElement property in Service.getItem(Id, propertySet).Elements())
            {
                xml.Element(property.Name)?.Remove();
                xml.Add(property);
            }
        }

        public void Delete(DeleteMode deleteMode)
        {
            Service.deleteItem(Id, deleteMode);
        }
    }

    public class EmailMessage : Item
    {
        internal EmailMessage(ExchangeService service, XElement xml) : base(service, xml) { }

        public EmailAddress From => xml.Element(Ews.T + "From") == null ? null : new EmailAddress(xml.Element(Ews.T + "From").Element(Ews.T + "Mailbox"));

        public EmailAddress Sender => xml.Element(Ews.T + "Sender") == null ? null : new EmailAddress(xml.Element(Ews.T + "Sender").Element(Ews.T + "Mailbox"));

        public EmailAddressCollection ToRecipients => new EmailAddressCollection((xml.Element(Ews.T + "ToRecipients")?.Elements(Ews.T + "Mailbox") ?? Enumerable.Empty<XElement>())
            .Select(m => new EmailAddress(m)));
    }

    internal static class Ews
    {
        internal static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        internal static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
        internal static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    }

    public class ExchangeService
    {
        private readonly ExchangeVersion version;

        public ExchangeService() : this(ExchangeVersion.Exchange2013_SP1) { }

        public ExchangeService(ExchangeVersion requestedServerVersion) { version = requestedServerVersion; }

        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Sets Url to the EwsUrl that POX Autodiscover of the address's domain names.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress)
        {
            string domain = emailAddress.Substring(emailAddress.IndexOf('@') + 1);
            XNamespace request = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
            XDocument body = new XDocument(new XElement(request + "Autodiscover", new XElement(request + "Request",
                new XElement(request + "EMailAddress", emailAddress),
                new XElement(request + "AcceptableResponseSchema", "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a"))));
            foreach (string host in new[] { domain, "autodiscover." + domain })
            {
                try
                {
                    XDocument answer = post(new Uri("https://" + host + "/autodiscover/autodiscover.xml"), body);
                    XElement ewsUrl = answer.Descendants().FirstOrDefault(e => e.Name.LocalName == "EwsUrl");
                    if (ewsUrl != null)
                    {
                        Url = new Uri(ewsUrl.Value);
                        return;
                    }
                }
                catch (Exception) { }
            }
            throw new Exception("The Autodiscover service couldn't be located.");
        }

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, ItemView view)
        {
            return FindItems(parentFolderName, null, view);
        }

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, SearchFilter searchFilter, ItemView view)
        {
            XElement request = new XElement(Ews.M + "FindItem", new XAttribute("Traversal", "Shallow"),
                (view.PropertySet ?? new PropertySet(BasePropertySet.FirstClassProperties)).toShape(Ews.M + "ItemShape"),
                new XElement(Ews.M + "IndexedPageItemView", new XAttribute("MaxEntriesReturned", view.PageSize), new XAttribute("Offset", view.Offset), new XAttribute("BasePoint", "Beginning")),
                searchFilter == null ? null : new XElement(Ews.M + "Restriction", searchFilter.toXml()),
                new XElement(Ews.M + "ParentFolderIds", new XElement(Ews.T + "DistinguishedFolderId", new XAttribute("Id", parentFolderName.ToString().ToLowerInvariant()))));
            XElement rootFolder = call(request).Element(Ews.M + "RootFolder");
            List<Item> items = (rootFolder.Element(Ews.T + "Items")?.Elements() ?? Enumerable.Empty<XElement>())
                .Select(x => x.Name.LocalName == "Message" ? new EmailMessage(this, x) : new Item(this, x)).ToList();
            return new FindItemsResults<Item>(items, !(bool)rootFolder.Attribute("IncludesLastItemInRange"));
        }

        internal XElement getItem(string id, PropertySet propertySet)
        {
            XElement request = new XElement(Ews.M + "GetItem", propertySet.toShape(Ews.M + "ItemShape"),
                new XElement(Ews.M + "ItemIds", new XElement(Ews.T + "ItemId", new XAttribute("Id", id))));
            return call(request).Element(Ews.M + "Items").Elements().First();
        }

        internal void deleteItem(string id, DeleteMode deleteMode)
        {
            call(new XElement(Ews.M + "DeleteItem", new XAttribute("DeleteType", deleteMode.ToString()),
                new XElement(Ews.M + "ItemIds", new XElement(Ews.T + "ItemId", new XAttribute("Id", id)))));
        }

        internal byte[] getAttachmentContent(string id)
        {
            XElement request = new XElement(Ews.M + "GetAttachment",
                new XElement(Ews.M + "AttachmentIds", new XElement(Ews.T + "AttachmentId", new XAttribute("Id", id))));
            return Convert.FromBase64String((string)call(request).Element(Ews.M + "Attachments").Elements().First().Element(Ews.T + "Content") ?? "");
        }

        /// <summary>Sends one EWS operation; returns its response message, throws for an error one.</summary>
        private XElement call(XElement operation)
        {
            if (Url == null)
                throw new InvalidOperationException("The Url property on the ExchangeService object must be set.");
            XElement header = new XElement(Ews.Soap + "Header", new XElement(Ews.T + "RequestServerVersion", new XAttribute("Version", version.ToString())));
            if (ImpersonatedUserId != null)
                header.Add(new XElement(Ews.T + "ExchangeImpersonation", new XElement(Ews.T + "ConnectingSID",
                    new XElement(Ews.T + ImpersonatedUserId.IdType.ToString(), ImpersonatedUserId.Id))));
            XDocument envelope = new XDocument(new XElement(Ews.Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Ews.Soap), new XAttribute(XNamespace.Xmlns + "t", Ews.T), new XAttribute(XNamespace.Xmlns + "m", Ews.M),
                header, new XElement(Ews.Soap + "Body", operation)));

            XElement message = post(Url, envelope).Descendants().First(e => e.Name.Namespace == Ews.M && e.Attribute("ResponseClass") != null);
            if ((string)message.Attribute("ResponseClass") == "Error")
                throw new ServiceResponseException((string)message.Element(Ews.M + "MessageText") ?? (string)message.Element(Ews.M + "ResponseCode"));
            return message;
        }

        private XDocument post(Uri url, XDocument body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.UseDefaultCredentials = UseDefaultCredentials;
            Credentials?.Apply(request);
            foreach (KeyValuePair<string, string> header in HttpHeaders)
                request.Headers[header.Key] = header.Value;
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting));
            try
            {
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                    return XDocument.Load(stream);
            }
            catch (WebException e)
            {
                throw new ServiceResponseException("The request failed. " + e.Message, e);
            }
        }
    }
}
