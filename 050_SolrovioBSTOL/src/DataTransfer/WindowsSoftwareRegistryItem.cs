/*
 * Software found in the Windows registry, compared by value across all six properties. Equals and
 * GetHashCode read the same six properties, so items that are equal also have equal hash codes and
 * work as keys in hash sets and dictionaries. All setters are public, so changing an item after it
 * has been stored in such a collection means it can no longer be found there.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Solrovio.BSTOL.DataTransfer
{
    /// <summary>
    /// Marks which registry view an entry came from, with Unknown as the default value 0.
    /// </summary>
    public enum RegPathType
    {
        Unknown = 0,
        x86 = 1,
        x64 = 2,
    }
        
    [DataContract]
    public class WindowsSoftwareRegistryItem : IEquatable<WindowsSoftwareRegistryItem>
    {
        #region Properties

        [DataMember]
        public string Company { get; set; }
        [DataMember]
        public string ProductName { get; set; }
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public string Language { get; set; }
        [DataMember]
        public RegPathType PathType { get; set; }
        [DataMember]
        public string Name { get; set; }
        #endregion

        public override string ToString()
        {
            // A null Language prints as "-", while other null parts print as empty, for example
            // "Co App 1.0 (- / x64)".
            return Company + " " +  ProductName +  " " + Version + " ("  + (Language ?? "-") + " / " + PathType.ToString() + ")";
        }

        /// <summary>
        /// Compares all six properties with string ==, which is ordinal and case-sensitive; a null
        /// argument gives false, and two null values of the same property count as equal.
        /// </summary>
        public bool Equals(WindowsSoftwareRegistryItem other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (
                (other.Name == this.Name) &&
                (other.PathType == this.PathType) &&
                (other.ProductName == this.ProductName) &&
                (other.Language == this.Language) &&
                (other.Company == this.Company) &&
                (other.Version == this.Version))
            {
                return true;
            }
            else
            {                    
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Concatenates the same six properties that Equals compares, so equal items give equal
            // strings; different items can still share a hash, because the parts are joined
            // without a separator.
            string concat = this.Name + this.PathType.ToString() + this.Version + this.Language + this.Company + this.ProductName;
            return concat.GetHashCode();
        }


        public override bool Equals(object obj)
        {
            // Any object that is not a WindowsSoftwareRegistryItem becomes null through the cast
            // and so compares unequal.
            return Equals(obj as WindowsSoftwareRegistryItem);
        }
    }
}
