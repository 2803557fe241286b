/*
 * Job entry of the server's update response, received as an element of Update.Jobs. Every field is
 * kept as a plain string, including the time and date values, so no parsing happens at
 * deserialization.
 */
namespace QuaneVex.Extension.Intern.Seias
{
    using System.Linq;
    using System.Text;

    class JsonExtJob
    {

        public string JobId { get; set; }

       

        public string State { get; set; }

     
        public string Handler { get; set; }

        public string Command { get; set; }


        public string ExecutionTime { get; set; }

        public string PostAction { get; set; }

        public string LastUpdated { get; set; }

        public string ThirdPartyJobId { get; set; }


        /// <summary>
        /// Prints a debug block headed "ContainerOrder" with JobId under the label "Id". Only five
        /// fields appear; PostAction, LastUpdated and ThirdPartyJobId are not shown.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("class ContainerOrder {\n");
            sb.Append("  Id: ").Append(JobId).Append("\n");
            sb.Append("  State: ").Append(State).Append("\n");
            sb.Append("  Handler: ").Append(Handler).Append("\n");
            sb.Append("  Command: ").Append(Command).Append("\n");
            sb.Append("  ExecutionTime: ").Append(ExecutionTime).Append("\n");
            sb.Append("}\n");
            return sb.ToString();
        }


        /// <summary>
        /// Unlike ToString, this writes every public property, as indented JSON.
        /// </summary>
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

    }
}
