/*
 * Parses a JSON resize payload into integer cols and rows and passes them to the session's resize.
 */
using Newtonsoft.Json.Linq;

namespace QuaneVex.Powershell.Console.Commands
{
    public class ShellCommandHandler
    {
        private RemotePowershell shell;

        public ShellCommandHandler(RemotePowershell shell)
        {
            this.shell = shell;
        }

        public void resize(string payload)
        {
            // Non-JSON input throws to the caller.
            JObject payloadParsed = JObject.Parse(payload);
            int cols = payloadParsed.Value<int>("cols");
            int rows = payloadParsed.Value<int>("rows");

            shell.resize(cols, rows);
        }
    }
}
