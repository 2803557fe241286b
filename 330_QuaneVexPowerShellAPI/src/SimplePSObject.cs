/*
 * Plain data carrier for a script result that JsonConvert writes and reads. Its field names match
 * the JSON keys, and the field defaults apply whenever a key is absent.
 */
using QuaneVex.PowerShell.API.Json;
using System.Collections.Generic;

namespace QuaneVex.PowerShell.API
{
    public class SimplePSObject
    {
        public PowerShellStatus scriptStatus;
        public Dictionary<string, double> mValues = new Dictionary<string, double>();
        public double errorValue = -1;
        public string message = "";
        public JObject extraData = new JObject();
    }
}
