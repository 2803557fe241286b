/*
 * Job progress report posted by ApiClient.JobProgress. Percent and date are strings, so the caller
 * formats them before sending.
 */
namespace QuaneVex.Extension.Intern.Seias
{
    class Progress : AuthInfo
    {


        public string Date { get; set; }

       

        public string ProgressPercent { get; set; }

     
        public string State { get; set; }

 
        public string Message { get; set; }

        public string JobId { get; set; }

        public int ExitCode { get; set; }


        /// <summary>
        /// Debug text showing date, percent, state and message. JobId, ExitCode and the inherited
        /// credentials, token included, are not printed.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("class Progress {\n");
            sb.Append("  Date: ").Append(Date).Append("\n");
            sb.Append("  ProgressPercent: ").Append(ProgressPercent).Append("\n");
            sb.Append("  State: ").Append(State).Append("\n");
            sb.Append("  Message: ").Append(Message).Append("\n");
            sb.Append("}\n");
            return sb.ToString();
        }


        /// <summary>
        /// Indented JSON of all public properties, including the inherited ContainerId and Token.
        /// </summary>
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
