using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.NetworkBoxHealthAgent
{
    /// <summary>
    /// ForEach over any sequence (an array of split parts, in NetworkBoxData).
    /// </summary>
    internal static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }
    }
}
