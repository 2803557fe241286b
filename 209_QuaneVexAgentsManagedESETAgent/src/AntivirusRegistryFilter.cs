/*
 * Serializable holder for the three string lists used in a registry antivirus search: substrings,
 * exception substrings and exact names, with member names fixed for both DataContract and Json.NET
 * serialization.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace QuaneVex.Agents.ManagedESETAgent
{
    [DataContract]
    public class AntivirusRegistryFilter
    {
        /// <summary>
        /// Substrings to look for in a DisplayName.
        /// </summary>
        [DataMember(Name = "Wildcards", EmitDefaultValue = false)]
        [JsonProperty(PropertyName = "Wildcards")]
        public string[] Wildcards { get; set; }

        /// <summary>
        /// Substrings that cancel a wildcard match.
        /// </summary>
        [DataMember(Name = "Exceptions", EmitDefaultValue = false)]
        [JsonProperty(PropertyName = "Exceptions")]
        public string[] Exceptions { get; set; }

        /// <summary>
        /// Exact names, serialized under the key "Specific_Names".
        /// </summary>
        [DataMember(Name = "Specific_Names", EmitDefaultValue = false)]
        [JsonProperty(PropertyName = "Specific_Names")]
        public string[] SpecificNames { get; set; }

        /// <summary>
        /// Serializes the whole object to indented JSON with Json.NET.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
