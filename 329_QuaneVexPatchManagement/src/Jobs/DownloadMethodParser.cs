/*
 * Turns a download-method string into a DownloadMethod, ignoring case. Null, empty,
 * "FILEDEPOT_AND_DIRECT" and any unrecognized text all become ANY; for example "direct_only"
 * becomes DIRECT_ONLY.
 */
using System;

namespace QuaneVex.PatchManagement.Jobs
{
    public static class DownloadMethodParser
    {
        public static DownloadMethod parse(string value)
        {
            DownloadMethod result = DownloadMethod.ANY;

            if (String.IsNullOrEmpty(value))
            {
                value = "any";
            }          

            value = value.ToUpper();     
                  
            switch (value)
            {
                case "DIRECT_ONLY":
                    result = DownloadMethod.DIRECT_ONLY;
                    break;

                case "FILEDEPOT_ONLY":
                    result = DownloadMethod.FILEDEPOT_ONLY;
                    break;              

                case "FILEDEPOT_AND_DIRECT":
                default:
                    result = DownloadMethod.ANY;
                    break;
            }

            return result;

        }
    }
}
