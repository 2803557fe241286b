/*
 * Describes a license: its type, a date held as unparsed text, and a day count that starts at
 * zero.
 */
namespace QuaneVex.Agents.NetworkBoxHealthAgent
{
    public class LicData
    {
        private string licType = "";
        public string LicType
        {
            get { return licType; }
            set { licType = value; }
        }

        private string date = "";
        public string Date
        {
            get { return date; }
            set { date = value; } 
        }

        /// <summary>
        /// Stored as given; it is not computed from Date here.
        /// </summary>
        private int daysLeft = 0;
        public int DaysLeft
        {
            get { return daysLeft; }
            set { daysLeft = value; }
        }
    }
}
