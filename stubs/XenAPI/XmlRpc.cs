// Stands in for the XenServer .NET SDK (XenAPI), a replacement written for this project: the XML-RPC
// transport. A call is POSTed to the host's API URL; XenAPI answers every call with a struct
// {Status: "Success", Value: ...} or {Status: "Failure", ErrorDescription: [...]}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace XenAPI
{
    internal static class XmlRpc
    {
        /// <summary>Calls method with the arguments (strings) and gives the Value of a successful answer.</summary>
        public static object call(string url, string method, params string[] args)
        {
            var request = new XElement("methodCall",
                new XElement("methodName", method),
                new XElement("params", args.Select(a => new XElement("param", new XElement("value", new XElement("string", a ?? ""))))));
            byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>" + request.ToString(SaveOptions.DisableFormatting));

            var http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "POST";
            http.ContentType = "text/xml";
            http.ContentLength = body.Length;
            using (var stream = http.GetRequestStream())
                stream.Write(body, 0, body.Length);

            string answer;
            using (var response = (HttpWebResponse)http.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                answer = reader.ReadToEnd();

            XElement root = XDocument.Parse(answer).Root;
            XElement fault = root.Element("fault");
            if (fault != null)
            {
                var f = (Hashtable)parse(fault.Element("value"));
                throw new Exception("XML-RPC fault " + f["faultCode"] + ": " + f["faultString"]);
            }
            var result = parse(root.Element("params").Element("param").Element("value")) as Hashtable;
            if (result == null || !"Success".Equals(result["Status"]))
            {
                var description = result?["ErrorDescription"] as object[];
                throw new Exception(description == null ? "XenAPI call " + method + " failed" : string.Join(" ", description));
            }
            return result["Value"];
        }

        /// <summary>XML-RPC value: string (also untyped), int/i4/i8, boolean, double, array (object[]), struct (Hashtable).</summary>
        private static object parse(XElement value)
        {
            XElement typed = value.Elements().FirstOrDefault();
            if (typed == null)
                return value.Value;
            switch (typed.Name.LocalName)
            {
                case "int":
                case "i4":
                case "i8":
                    return long.Parse(typed.Value.Trim(), CultureInfo.InvariantCulture);
                case "boolean":
                    return typed.Value.Trim() == "1";
                case "double":
                    return double.Parse(typed.Value.Trim(), CultureInfo.InvariantCulture);
                case "array":
                    return typed.Element("data").Elements("value").Select(parse).ToArray();
                case "struct":
                    var members = new Hashtable();
                    foreach (var member in typed.Elements("member"))
                        members[member.Element("name").Value] = parse(member.Element("value"));
                    return members;
                default:
                    return typed.Value;
            }
        }
    }

    /// <summary>Reads the fields of a record struct; XenAPI sends 64-bit numbers as strings.</summary>
    internal static class Record
    {
        public static string str(Hashtable record, string name) => record[name] as string ?? Convert.ToString(record[name], CultureInfo.InvariantCulture);

        public static long int64(Hashtable record, string name) => Convert.ToInt64(record[name] ?? 0, CultureInfo.InvariantCulture);

        public static bool boolean(Hashtable record, string name) => record[name] is bool b ? b : "true".Equals(str(record, name), StringComparison.OrdinalIgnoreCase);

        public static XenRef<T> reference<T>(Hashtable record, string name) => XenRef<T>.of(str(record, name));

        public static List<XenRef<T>> references<T>(object value) =>
            ((value as object[]) ?? new object[0]).Select(v => XenRef<T>.of((string)v)).Where(r => r != null).ToList();
    }
}
