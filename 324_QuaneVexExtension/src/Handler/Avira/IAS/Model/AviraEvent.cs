using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;

namespace QuaneVex.Extension.Handler.Avira.IAS.Model
{

    /// <summary>
    /// Avira Event data
    /// </summary>
    [DataContract]
    public class AviraEvent
    {
        /// <summary>
        /// Gets or sets the container id.
        /// </summary>
        /// <value>The container id.</value>
        [DataMember(Name = "ContainerId", EmitDefaultValue = false), JsonProperty(PropertyName = "ContainerId")]
        public string ContainerId { get; set; }

        /// <summary>
        /// Gets or sets the token.
        /// </summary>
        /// <value>The token.</value>
        [DataMember(Name = "Token", EmitDefaultValue = false), JsonProperty(PropertyName = "Token")]
        public string Token { get; set; }

        /// <summary>
        /// Gets or sets the type of the event.
        /// </summary>
        /// <value>The type of the event.</value>
        [DataMember(Name = "Event_Type", EmitDefaultValue = false), JsonProperty(PropertyName = "Event_Type")]
        public string EventType { get; set; }

        /// <summary>
        /// Gets or sets the action ID.
        /// </summary>
        /// <value>The action ID.</value>
        [DataMember(Name = "Action_ID", EmitDefaultValue = false), JsonProperty(PropertyName = "Action_ID")]
        public string ActionID { get; set; }

        /// <summary>
        /// Gets or sets the module ID.
        /// </summary>
        /// <value>The module ID.</value>
        [DataMember(Name = "Module_ID", EmitDefaultValue = false), JsonProperty(PropertyName = "Module_ID")]
        public string ModuleID { get; set; }

        /// <summary>
        /// Gets or sets the event date.
        /// </summary>
        /// <value>The event date.</value>
        [DataMember(Name = "Event_Date", EmitDefaultValue = false), JsonProperty(PropertyName = "Event_Date")]
        public string EventDate { get; set; }

        /// <summary>
        /// generic parameter
        /// </summary>
        /// <value>The p1.</value>
        [DataMember(Name = "P1", EmitDefaultValue = false), JsonProperty(PropertyName = "P1")]
        public string P1 { get; set; }

        /// <summary>
        /// generic parameter
        /// </summary>
        /// <value>The p2.</value>
        [DataMember(Name = "P2", EmitDefaultValue = false), JsonProperty(PropertyName = "P2")]
        public string P2 { get; set; }

        /// <summary>
        /// generic parameter
        /// </summary>
        /// <value>The p3.</value>
        [DataMember(Name = "P3", EmitDefaultValue = false), JsonProperty(PropertyName = "P3")]
        public string P3 { get; set; }

        /// <summary>
        /// generic parameter
        /// </summary>
        /// <value>The p4.</value>
        [DataMember(Name = "P4", EmitDefaultValue = false), JsonProperty(PropertyName = "P4")]
        public string P4 { get; set; }

        /// <summary>
        /// generic parameter
        /// </summary>
        /// <value>The p5.</value>
        [DataMember(Name = "P5", EmitDefaultValue = false), JsonProperty(PropertyName = "P5")]
        public string P5 { get; set; }

        /// <summary>
        /// generic parameter
        /// </summary>
        /// <value>The p6.</value>
        [DataMember(Name = "P6", EmitDefaultValue = false), JsonProperty(PropertyName = "P6")]
        public string P6 { get; set; }

        /// <summary>
        /// generic parameter
        /// </summary>
        /// <value>The p7.</value>
        [DataMember(Name = "P7", EmitDefaultValue = false), JsonProperty(PropertyName = "P7")]
        public string P7 { get; set; }


        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>a string</returns>
        public override string ToString()
        {
            // The output includes Token in plain text, so anything that logs this string also
            // records the token.
            var sb = new StringBuilder();
            sb.Append("class AviraEvent {\n");
            sb.Append("  ContainerId: ").Append(ContainerId).Append("\n");
            sb.Append("  Token: ").Append(Token).Append("\n");
            sb.Append("  EventType: ").Append(EventType).Append("\n");
            sb.Append("  ActionID: ").Append(ActionID).Append("\n");
            sb.Append("  ModuleID: ").Append(ModuleID).Append("\n");
            sb.Append("  EventDate: ").Append(EventDate).Append("\n");
            sb.Append("  P1: ").Append(P1).Append("\n");
            sb.Append("  P2: ").Append(P2).Append("\n");
            sb.Append("  P3: ").Append(P3).Append("\n");
            sb.Append("  P4: ").Append(P4).Append("\n");
            sb.Append("  P5: ").Append(P5).Append("\n");
            sb.Append("  P6: ").Append(P6).Append("\n");
            sb.Append("  P7: ").Append(P7).Append("\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Gets the JSON string presentation of the object
        /// </summary>
        /// <returns>JSON string presentation of the object</returns>
        public string ToJson()
        {
            // Json.NET uses the JsonProperty names, for example Event_Type and Action_ID, so the
            // wire names differ from the C# property names.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
