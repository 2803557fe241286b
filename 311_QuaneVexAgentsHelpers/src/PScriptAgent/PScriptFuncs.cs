using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;

namespace QuaneVex.Agents.PScriptAgent
{
    /// <summary>
    /// Shared reading of what a script run through IContainerLink (DirectPowerShell / EnqueuePowerShell)
    /// wrote: either PowerShellAPI.toJson() output behind its start tag, or PowerShell's own error text.
    /// </summary>
    public static class PScriptFuncs
    {
        /// <summary>
        /// Hint added when an Exchange test cmdlet found no test user (106 looks for this text).
        /// </summary>
        public const string MISSING_TEST_USER_HINT = "For additional tests you can create an test user account according to this article: run new-TestCasConnectivityUser.ps1 from the Exchange Scripts folder.";

        public static object[] getErrorMsg(string output, Result result, StringBuilder message)
        {
            return getErrorMsg(output, result, message, false);
        }

        /// <summary>
        /// Takes the script's error text and status into the result and the message. The state is
        /// left as it is for a script that ended with PowerShellStatus.OK and wrote no error, so callers
        /// go on parsing only while it stays OK; any text added means the script reported something.
        /// Returns { result, message }.
        /// </summary>
        public static object[] getErrorMsg(string output, Result result, StringBuilder message, bool alertMissingTestUser)
        {
            if (message == null)
                message = new StringBuilder();

            if (string.IsNullOrEmpty(output))
            {
                setError(result, message, "--No information via powershell available!!");
            }
            else if (!output.Contains(PowerShellJsonObject.JSON_PARSE_START_TAG))
            {
                // The script ended before PowerShellAPI.toJson(): what it wrote is PowerShell's error.
                setError(result, message, "Script execution has failed. Error Message from the power shell: " + output.Trim());
            }
            else
            {
                try
                {
                    SimplePSObject psObj = PowerShellAPI.convertJSONToSimpleObject(output);
                    if (psObj == null)
                    {
                        setError(result, message, "--No information via powershell available!!");
                    }
                    else
                    {
                        if (psObj.scriptStatus == PowerShellStatus.WARNING && result.State == ResultState.OK)
                            result.State = ResultState.Warning;
                        else if (psObj.scriptStatus == PowerShellStatus.ERROR || psObj.scriptStatus == PowerShellStatus.CRITICAL)
                            result.State = ResultState.Error;

                        if (!string.IsNullOrEmpty(psObj.message))
                            message.AppendLine(psObj.message);
                    }
                }
                catch (Exception e)
                {
                    setError(result, message, "Script result could not be read: " + e.Message);
                }

                // Exchange's Test-* cmdlets fail without their test user; that is no error of the check.
                if (alertMissingTestUser && output.IndexOf("TestCasConnectivityUser", StringComparison.OrdinalIgnoreCase) >= 0)
                    message.AppendLine(MISSING_TEST_USER_HINT);
            }

            return new object[] { result, message };
        }

        /// <summary>
        /// The JSON (object or array) a DirectPowerShell script wrote from its first '{' or '['; null when the
        /// container got no output, the script's {"Error": text} as exception.
        /// </summary>
        public static JToken readJson(PSResult psResult, log4net.ILog log, string scriptName)
        {
            if (psResult.CurrentState != QueueStatus.FULLFILLED || string.IsNullOrEmpty(psResult.Result))
            {
                log.Debug(scriptName + " script: " + psResult.CurrentState + ", " + psResult.Result);
                return null;
            }

            string output = psResult.Result;
            int start = output.IndexOfAny(new char[] { '{', '[' });
            if (start < 0)
                throw new Exception("Script execution has failed. Error Message from the power shell: " + output);
            JToken data = JToken.ReadFrom(new JsonTextReader(new StringReader(output.Substring(start))));
            if (data is JObject && data["Error"] != null)
                throw new Exception((string)data["Error"]);
            return data;
        }

        private static void setError(Result result, StringBuilder message, string text)
        {
            result.State = ResultState.Error;
            result.addValue("exPSError", new ResultValue(ResultState.Error));
            message.AppendLine(text);
        }
    }
}
