using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace QuaneVex.Extension.Handler.Avira.IAS.Model
{

    /// <summary>
    /// Antivirus config model for the registry search, serializable to Json
    /// </summary>
    [DataContract]
    public class AntivirusRegistryFilter
    {
        /// <summary>
        /// Gets or sets the wildcards for registry search.
        /// </summary>
        /// <value>The wildcards.</value>
        [DataMember(Name = "Wildcards", EmitDefaultValue = false), JsonProperty(PropertyName = "Wildcards")]
        public string[] Wildcards { get; set; }

        /// <summary>
        /// Gets or sets the exceptions for the registry search.
        /// </summary>
        /// <value>The exceptions.</value>
        [DataMember(Name = "Exceptions", EmitDefaultValue = false), JsonProperty(PropertyName = "Exceptions")]
        public string[] Exceptions { get; set; }

        /// <summary>
        /// Gets or sets the specific values in the registry.
        /// </summary>
        /// <value>The specific values.</value>
        [DataMember(Name = "Specific_Names", EmitDefaultValue = false), JsonProperty(PropertyName = "Specific_Names")]
        public string[] SpecificNames { get; set; }

        /// <summary>
        /// Serializes this instance to json.
        /// </summary>
        /// <returns>The string representation.</returns>
        public string ToJson()
        {
            // Null arrays are kept as JSON nulls because Json.NET ignores EmitDefaultValue. Only
            // DataContract serializers omit them.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

    }
}
