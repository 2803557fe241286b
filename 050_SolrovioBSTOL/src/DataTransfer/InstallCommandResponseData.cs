/*
 * Response to an install request, echoing the job, client and identities and adding the install
 * command, on top of the fields of CommonResponseData.
 */
using System;
using System.Runtime.Serialization;

namespace Solrovio.BSTOL.DataTransfer
{
    [DataContract]
    public class InstallCommandResponseData : CommonResponseData
    {
        #region Properties

        [DataMember]
        public string JobId { get; set; }
        [DataMember]
        public string ClientId { get; set; }
        [DataMember]
        public string[] Identities { get; set; }
        [DataMember]
        public String InstallCommand { get; set; }

        #endregion
    }
}
