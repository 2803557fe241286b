/*
 * Names four server versions and two not-found states, numbered 0 through 5.
 */
using System.Xml.Serialization;


namespace QuaneVex.Agents.ExchangeDatabasolmeDor
{
    public enum ExchangeVersion
    {
        Exchange2003,
        Exchange2007,
        Exchange2010,
        Exchange2013,
        NoVersionFound,
        /// <summary>
        /// The explicit 5 is NoVersionFound's implicit 4 plus one, leaving no gap.
        /// </summary>
        No_Information = 5
    }

  

    
}
