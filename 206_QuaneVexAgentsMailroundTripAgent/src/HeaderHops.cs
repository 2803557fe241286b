/*
 * Holds a mutable list of HeaderHop entries, starting empty; the setter replaces the whole list.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.MailroundTripAgent
{
    public class HeaderHops
    {
        private List<HeaderHop> hops = new List<HeaderHop>();

        public List<HeaderHop> Hops
        {
            get { return hops; }
            set { hops = value; }
        }
    }
}
