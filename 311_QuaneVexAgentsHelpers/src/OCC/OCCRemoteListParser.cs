/*
 * Turns a raw remote-list string into a list of entries split on "|,|", discarding empty pieces.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.Helpers.OCC
{
    public class OCCRemoteListParser
    {
        private static string SPLIT_STRING = "|,|";

        public static List<string> parseRemoteList(string rawStringFromOCC)
        {
            string[] tmp = new string[0];
            // Null or empty input gives an empty list, and input without the separator gives a
            // one-item list; "a|,||,|b|,|" gives [a, b].
            if (!string.IsNullOrEmpty(rawStringFromOCC))
            {
                if (rawStringFromOCC.Contains(SPLIT_STRING))
                {
                    tmp = rawStringFromOCC.Split(new string[] { SPLIT_STRING }, System.StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    tmp = new string[] { rawStringFromOCC };
                }
            }
            return new List<string>(tmp);
        }
    }
}
