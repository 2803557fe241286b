/*
 * Plain data holder with an error flag, a message that starts empty, named double values and an
 * untyped data table.
 */
using System.Collections;
using System.Collections.Generic;

namespace Agents.ExchangeQueueAgent
{
    class SimpleJsonObject
    {
        public bool error;
        public string message = string.Empty;
        public Dictionary<string, double> mValues = new Dictionary<string, double>();
        public Hashtable data = new Hashtable();
    }
}
