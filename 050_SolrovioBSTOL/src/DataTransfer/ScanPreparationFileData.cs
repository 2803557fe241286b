/*
 * Response that carries raw file bytes for scan preparation, on top of the common response fields.
 */
using System;
using System.Runtime.Serialization;

namespace Solrovio.BSTOL.DataTransfer
{
    [DataContract]
    public class ScanPreparationFileData : CommonResponseData
    {
        #region Properties

        [DataMember]
        public byte[] FileContent { get; set; }
        #endregion

        public override string ToString()
        {
            // The null-conditional Length makes a null FileContent print "<>" instead of throwing.
            return String.Format("{0}; FileContent.Length=<{1}>", base.ToString(), this.FileContent?.Length);
        }
    }
}
