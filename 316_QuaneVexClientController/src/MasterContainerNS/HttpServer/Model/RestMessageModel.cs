/*
 * Request body for a REST call: target URL, method name and a payload of named values.
 */
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    public class RestMessageModel
    {
        public String Url { get; set; }
        public String Method { get; set; }
        public Dictionary<String, Object> Payload { get; set; }
    }
}
