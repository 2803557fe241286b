/*
 * Maps JSON printed by a command-line tool to a status: no "error" object gives Success, error id
 * 6 gives RMMDisabled, and any other error gives Other, with its text kept as ErrorMsg.
 */
using System;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.MAV.ESET
{
    public class ESETCommandStatus
    {
        private string errorMsg = string.Empty;
        private ESETCmdState state = ESETCmdState.Other;
        private object result;

        public ESETCommandStatus(string cliOutput)
        {
            // Output that is not a JSON object, or an error without a readable text or numeric id,
            // throws; the exception is swallowed and State stays at Other.
            try
            {
                var outputAsJToken = JObject.Parse(cliOutput);
                JObject errorJtoken = null;
                try
                {
                    // A non-object "error" value fails this cast and is treated as no error, so
                    // such output yields Success.
                    errorJtoken = (JObject) outputAsJToken["error"];
                }
                catch (Exception)
                {
                }

                if (errorJtoken == null)
                {
                    state = ESETCmdState.Success;
                }
                else
                {
                    errorMsg = ((JValue) errorJtoken["text"]).Value.ToString();

                    var code = int.Parse(((JValue) errorJtoken["id"]).Value.ToString());

                    if (code == 6)
                        state = ESETCmdState.RMMDisabled;
                    else
                        state = ESETCmdState.Other;
                }
            }
            catch (Exception)
            {
            }
        }

        public string ErrorMsg { get => errorMsg; set => errorMsg = value; }
        public ESETCmdState State { get => state; set => state = value; }
        /// <summary>
        /// The constructor never sets Result.
        /// </summary>
        public object Result { get => result; set => result = value; }
    }
}
