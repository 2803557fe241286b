/*
 * Request body for an outgoing HTTP message: target URL, key-value content, method, credentials
 * and timeout.
 */
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using System;
using System.Runtime.CompilerServices;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    public class HttpMessageModel
    {
        public String Url { get; set; }
        public KeyValueModel[] Content { get; set; }
        public String Method { get; set; }
        public String User { get; set; }
        public String Password { get; set; }
        public int Timeout { get; set; }
    }
}
