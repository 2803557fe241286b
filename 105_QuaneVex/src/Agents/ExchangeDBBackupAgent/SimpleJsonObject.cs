using System;
using System.Collections.Generic;
using System.Collections;
using log4net;

namespace Agents.ExchangeDBBackupAgent
{
    /// <summary>
    /// This class represents a simple JSON object. The expected JSON result is a list of values.
    /// </summary>
    class SimpleJsonObject
    {
        public bool error;
        /// <summary>
        /// Starts empty rather than null, so a result without a message still has a usable string.
        /// </summary>
        public String message = "";
        /// <summary>
        /// Measurements keyed by name; adding a name twice throws, so use the indexer to overwrite.
        /// </summary>
        public Dictionary<String, double> mValues = new Dictionary<string, double>();
        public Hashtable data = new Hashtable();
    }
}
