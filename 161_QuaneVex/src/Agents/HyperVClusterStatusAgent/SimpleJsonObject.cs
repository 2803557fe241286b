/*
 * Plain data holder with an error flag, a message, named numeric values and a loose hashtable; it
 * has no behavior.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Agents.HyperVClusterStatusAgent
{
    internal class SimpleJsonObject
    {
        public bool error = false;
        public string message = String.Empty;

        public Dictionary<string, double> mValues = new Dictionary<string, double>();
        public Hashtable data = new Hashtable();
    }
}
