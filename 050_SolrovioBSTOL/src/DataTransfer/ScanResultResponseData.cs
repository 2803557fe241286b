/*
 * Response to a scan-type command: the command that was answered, job, client, found patches and
 * client state, on top of the common response fields.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace Solrovio.BSTOL.DataTransfer
{
    [DataContract]
    public class ScanResultResponseData : CommonResponseData
    {
        #region Properties

        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public TransferCommand OriginalCommand { get; set; }
        [DataMember]
        public String JobId { get; set; }
        [DataMember]
        public String ClientId { get; set; }
        [DataMember]
        public PatchInfo[] Patches { get; set; }
        [DataMember]
        public String ClientState { get; set; }

        #endregion
        #region override

        public override string ToString()
        {
            // Enum.GetName gives null for an undefined status, which prints as empty, and for a
            // value with two names the one chosen is not specified; the timestamp uses a fixed
            // 24-hour format.
            return string.Format("Status={0}; JobId=[{1}]; Timestamp={2}", Enum.GetName(typeof(ExecutionStatus), Status), JobId, Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        #endregion
    }
}
