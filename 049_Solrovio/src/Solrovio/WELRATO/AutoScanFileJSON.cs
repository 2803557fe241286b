/*
 * Holds a message stamped with the UTC time at construction; Json.NET writes that timestamp under
 * the property name "DateTime".
 */
using System;
using Newtonsoft.Json;

namespace Solrovio.WELRATO
{
    public class AutoScanFileJSON
    {
        public AutoScanFileJSON(string message)
        {
            DateTimeUTC = DateTime.UtcNow;
            Message = message;
        }

        [JsonProperty("DateTime")]
        public DateTime DateTimeUTC { get; private set; }

        public string Message { get; set; }
    }
}
