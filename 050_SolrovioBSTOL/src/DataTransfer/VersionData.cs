/*
 * Response that reports the server version string alongside the common response fields.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Solrovio.BSTOL.DataTransfer
{
    [DataContract]
    public class VersionData : CommonResponseData
    {
        #region Properties

        [DataMember]
        public string ServerVersion { get; set; }
        
        #endregion

        public override string ToString()
        {
            // Appends "; ServerVersion='...'" to the base text, and a null version prints as ''.
            return base.ToString() + "; ServerVersion='" + ServerVersion + "'";
        }
    }
}
