/*
 * Builds a list of JSON objects row by row. The add methods fill the current object, put commits
 * it and starts a fresh one, and getDataAsArray returns the committed objects as a JArray. An
 * object not yet committed by put is left out. The start tag marks where PowerShellAPI output
 * begins.
 */
using QuaneVex.PowerShell.API.Json;
using System.Collections.Generic;

namespace QuaneVex.PowerShell.API
{
    public class PowerShellJsonObject
    {
        private List<JObject> jObjects = new List<JObject>();
        private JObject currentObject = new JObject();

        public static readonly string JSON_PARSE_START_TAG = "THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!";

        public void put()
        {
            jObjects.Add(currentObject);
            currentObject = new JObject();
        }

        public void addToCurrentJObject(string key, string data)
        {
            currentObject.Add(key, data);
        }

        public void addArrayToCurrentJObject(string key, JArray data)
        {
            currentObject.Add(key, data);
        }  

        public JArray getDataAsArray()
        {
            var result = new JArray();
            foreach (var obj in jObjects)
                result.Add(obj);
            return result;
        }
    }
}
