/*
 * Yields every Cookie in a CookieContainer by walking its non-public domain table through
 * reflection, lazily, as the caller iterates.
 */
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

internal static class CookieUtility
{
	internal static IEnumerable<Cookie> GetAllCookies(this CookieContainer c)
    {
        Hashtable k = (Hashtable)c.GetType().GetField("m_domainTable", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);

        foreach (DictionaryEntry element in k)
        {
            // Each domain entry holds a SortedList whose values are CookieCollections, read
            // through another non-public field.
            SortedList l = (SortedList)element.Value.GetType().GetField("m_list", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(element.Value);
            foreach (var e in l)
            {
                var cl = (CookieCollection)((DictionaryEntry)e).Value;
                foreach (Cookie fc in cl)
                {
                    yield return fc;
                }
            }
        }
    }
}
