/*
 * Builds a URL query string from a NameValueCollection, optionally prefixed with "?"; an empty
 * collection yields an empty string, or just "?".
 */
#nullable disable
using System;
using System.Collections.Specialized;
using System.Web;

namespace Solrovio.Core.Extensions
{
    public static class NameValueCollectionExtensions
    {
        public static String ToQueryString(this NameValueCollection self, bool prefixWithQuestionmark = false)
        {
            // Only values are URL-encoded and keys are inserted as they are; for example {a: "x
            // y"} gives "a=x+y".
            string values = String.Join("&", Array.ConvertAll(self.AllKeys, key => $"{key}={HttpUtility.UrlEncode(self[key])}"));

            return prefixWithQuestionmark
                ? "?" + values
                : values;
        }
    }
}
