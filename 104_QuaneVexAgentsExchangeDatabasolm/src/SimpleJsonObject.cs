/*
 * Carries an error flag, a message and two value collections; the message and both collections
 * start empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Collections;


namespace QuaneVex.Agents.ExchangeDatabasolmeDor
{
    class SimpleJsonObject
    {
        public Boolean error;
        public string message = String.Empty;
        
        public Dictionary<string, double> mValues = new Dictionary<string, double>();
        
        public Hashtable data = new Hashtable();

    }

}
