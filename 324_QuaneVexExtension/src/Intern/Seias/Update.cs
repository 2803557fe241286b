/*
 * Response of ApiClient.UpdateJobs: available updates as key/value pairs and the jobs to run.
 */
namespace QuaneVex.Extension.Intern.Seias
{

    using System.Collections.Generic;


    class Update
    {
        public List<Pair> AvailableUpdates { get; set; }


        public List<JsonExtJob> Jobs { get; set; }


        /// <summary>
        /// Appending a List prints its type name, not its items, so use ToJson to see the content.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("class Update {\n");
            sb.Append("  AvailableUpdates: ").Append(AvailableUpdates).Append("\n");
            sb.Append("  Jobs: ").Append(Jobs).Append("\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

    }
}
