/*
 * One entry of a patch scan result, keyed by an identity that is required when the entry is built
 * in code.
 */
using System;
using System.Runtime.Serialization;

namespace Solrovio.BSTOL.DataTransfer
{
    [DataContract]
    public class PatchScanEntry
    {
        /// <summary>
        /// Rejects a null or empty identity with ArgumentNullException; all other members are
        /// optional and settable.
        /// </summary>
        public PatchScanEntry(string identity) : this()
        {
            if (string.IsNullOrEmpty(identity))
            {
                throw new ArgumentNullException("identity");
            }
            
            Identity = identity;
        }

        /// <summary>
        /// Private parameterless constructor, so code can only build an entry through the identity
        /// constructor.
        /// </summary>
        private PatchScanEntry()
        {
        }
        
        [DataMember]
        public string Identity { get; private set; }

        [DataMember]
        public string Names { get; set; }

        [DataMember]
        public string KBNumbers { get; set; }

        [DataMember]
        public string UpdateIdentities { get; set; }

        /// <summary>
        /// Serialized under the key "Installed" rather than the property name; IsUninstallable
        /// below is serialized as "Uninstallable", while IsExclusive keeps its own name.
        /// </summary>
        [DataMember(Name = "Installed")]
        public bool IsInstalled { get; set; }

        [DataMember(Name = "Uninstallable")]
        public bool IsUninstallable { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string SupersededBy { get; set; }

        [DataMember]
        public bool IsExclusive { get; set; }

        public override string ToString()
        {
            return String.Format("'{0}' (Names: {1})", Identity, Names);
        }
    }
}
