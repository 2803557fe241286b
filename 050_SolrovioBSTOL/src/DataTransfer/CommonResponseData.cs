/*
 * Response envelope that both DataContract serializers and Json.NET can write. It holds an
 * execution status, which Json.NET writes as the enum name, optional error text, and a creation
 * time and class version.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Solrovio.BSTOL.DataTransfer
{
    [DataContract]
    public class CommonResponseData
    {
        /// <summary>
        /// A new instance starts Undetermined with a UTC timestamp. Timestamp and ClassVersion have
        /// private setters, so in code only this constructor assigns them.
        /// </summary>
        public CommonResponseData()
        {
            ClassVersion = "1.0";
            Timestamp = DateTime.UtcNow;
            Status = ExecutionStatus.Undetermined;
        }

        [DataMember][JsonConverter(typeof(StringEnumConverter))]
        public ExecutionStatus Status { get; set; }

        /// <summary>
        /// Json.NET omits the three string members from the output when they are null, unlike
        /// Timestamp and ClassVersion.
        /// </summary>
        [DataMember][JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorMessage { get; set; }

        [DataMember][JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorSource { get; set; }

        [DataMember][JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ExtendedInformation { get; set; }

        [DataMember]
        public DateTime Timestamp { get; private set; }

        [DataMember]
        public string ClassVersion { get; private set; }

        public override string ToString()
        {
            return string.Format("Status='{0}';  Timestamp='{1}'",
                Enum.GetName(typeof (ExecutionStatus), Status),
                Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }
}
