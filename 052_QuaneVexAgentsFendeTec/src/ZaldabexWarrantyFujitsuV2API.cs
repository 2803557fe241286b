using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Web;

namespace QuaneVex.Agents.FendeTec {
    /// <summary>
    /// Second generation of the Fujitsu warranty web service call: the same service as FujitsuAPI,
    /// asked for the full warranty record, answered in JSON with the fields of FujitsuWarrantyV2 and a
    /// Status {Number, Text}. Never throws: a failed call or reply keeps Status.Code at -1.
    /// </summary>
    public static class FujitsuAPIV2 {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FendeTec));

        public static FujitsuWarrantyV2 GetWarrantyInformation(string serial, string account, string password) {
            FujitsuWarrantyV2 warranty = new FujitsuWarrantyV2();
            string response = string.Empty;
            try {
                string url = "https://aftersales.ts.fujitsu.com/wswcm/wsWCM.asmx/WarrantyInfo?pAccount=" + HttpUtility.UrlEncode(account) +
                             "&pPassword=" + HttpUtility.UrlEncode(password) +
                             "&pSerialNumber=" + HttpUtility.UrlEncode(serial) +
                             "&pLanguage=0";
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
                req.Proxy = WebRequest.GetSystemWebProxy();
                req.Accept = "application/json";
                using (WebResponse res = req.GetResponse())
                using (var reader = new StreamReader(res.GetResponseStream())) {
                    response = reader.ReadToEnd();
                }
                JObject data = JObject.Parse(response);
                warranty.Status.Code = (int)data["Status"]["Number"];
                warranty.Status.StatusMessage = (string)data["Status"]["Text"] ?? string.Empty;
                if (warranty.Status.Code == 0) {
                    warranty.SerialNo = (string)data["SerialNo"] ?? serial;
                    warranty.Product = (string)data["Product"] ?? string.Empty;
                    warranty.ProductFamily = (string)data["ProductFamily"] ?? string.Empty;
                    warranty.PartNumber = (string)data["PartNumber"] ?? string.Empty;
                    warranty.ServiceLevelCode = (string)data["ServiceLevelCode"] ?? string.Empty;
                    warranty.ServiceLevelDesc = (string)data["ServiceLevelDesc"] ?? string.Empty;
                    warranty.ObligationStatus = (string)data["ObligationStatus"] ?? string.Empty;
                    warranty.ResponseTime = (string)data["ResponseTime"] ?? string.Empty;
                    warranty.SupportLocation = (string)data["SupportLocation"] ?? string.Empty;
                    warranty.DeliveryDate = data["DeliveryDate"] != null ? (DateTime)data["DeliveryDate"] : DateTime.MinValue;
                    warranty.WarrantyStart = data["WarrantyStart"] != null ? (DateTime)data["WarrantyStart"] : DateTime.MinValue;
                    warranty.WarrantyEnd = data["WarrantyEnd"] != null ? (DateTime)data["WarrantyEnd"] : DateTime.MinValue;
                }
            } catch (Exception ex) {
                log4.Debug($"Fujitsu API V2, serial {serial}: {response}", ex);
            }
            return warranty;
        }
    }
}
