/*
 * Carries an error flag and message beside two public containers: a string-to-double map and an
 * untyped Hashtable.
 */
using System.Collections;
using System.Collections.Generic;

namespace QuaneVex.Agents.ExchangeHealthAgent
{
  class SimpleJsonObject
  {
    public bool error = false;
    public string message = string.Empty;
    public Dictionary<string, double> mValues = new Dictionary<string, double>();
    public Hashtable data = new Hashtable();
  }
}
