/*
 * String key/value pair, received as an entry of Update.AvailableUpdates.
 */
namespace QuaneVex.Extension.Intern.Seias
{
    using System.Text;


    class Pair
    {
        /// <summary>
        /// Gets or Sets Key
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Gets or Sets Value
        /// </summary>
        public string Value { get; set; }



        /// <summary>
        /// Builds a multi-line debug text. A null Key or Value appends nothing, leaving the label
        /// empty.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("class Pair {\n");
            sb.Append("  Key: ").Append(Key).Append("\n");
            sb.Append("  Value: ").Append(Value).Append("\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Indented JSON of both properties, with null values written as null.
        /// </summary>
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

    }
}
