/*
 * Plain data contract describing one patch, with all properties settable and no validation;
 * ScanResultResponseData carries an array of these in Patches.
 */
using System;
using System.Runtime.Serialization;

namespace Solrovio.BSTOL.DataTransfer
{
    [DataContract]
    public class PatchInfo
    {
        #region Properties

        [DataMember]
        public string PatchName { get; set; }
        [DataMember]
        public string Identity { get; set; }
        [DataMember]
        public String Criticality { get; set; }
        [DataMember]
        public Boolean Exclusive { get; set; }
        [DataMember]
        public Boolean Installed { get; set; }
        [DataMember]
        public Boolean Reboot { get; set; }
        [DataMember]
        public Boolean ManualRelease { get; set; }
        [DataMember]
        public String ProductLine { get; set; }
        [DataMember]
        public String ProductName { get; set; }
        [DataMember]
        public String VendorName { get; set; }
        [DataMember]
        public String Description { get; set; }
        /// <summary>
        /// Kept as a string, so no date parsing or format check happens here.
        /// </summary>
        [DataMember]
        public String PublishDate { get; set; }
        [DataMember]
        public Boolean ManagedVersion { get; set; }
        #endregion
        #region override

        /// <summary>
        /// Shows only the Identity and the PatchName, for example "Identity='p1' (Name)", so two
        /// patches with the same identity and name print alike.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Identity='{0}' ({1})", Identity, PatchName);
        }

        #endregion
}
}
