/*
 * Extends an element with the reading taken from the device: either a number with min and max
 * limits or a text state, plus the last-update time parsed from a string.
 */
using System;

namespace QuaneVex.Agents.HomematicOverviewAgent
{
    class HMElementDetail : HMElement
    {
        public double Value
        {
            get { return value; }
            set { this.value = value; }
        }
        public string StringValue
        {
            get { return stringValue; }
            set { stringValue = value; }
        }
        public double Min
        {
            get { return min; }
            set { min = value; }
        }
        public double Max
        {
            get { return max; }
            set { max = value; }
        }
        public DateTime Date
        {
            get { return date; }
            set { date = value; }
        }

        /// <summary>
        /// -1 in value, min and max means not set; the text constructor leaves all three at -1, and
        /// the numeric constructor leaves StringValue empty.
        /// </summary>
        private double value = -1;
        private string stringValue = string.Empty;
        private double min = -1;
        private double max = -1;
        private DateTime date = DateTime.MinValue;

        public HMElementDetail(HMElement baseObj, double value, double min, double max, string date)
            : base(baseObj.Id, baseObj.ElName)
        {
            this.value = value;
            this.min = min;
            this.max = max;
            // DateTime.Parse uses the current culture, and a date string it cannot read throws out
            // of the constructor.
            this.date = DateTime.Parse(date);
        }
        public HMElementDetail(HMElement baseObj, string valueString, string date) : base(baseObj.Id, baseObj.ElName)
        {
            this.stringValue = valueString;
            this.date = DateTime.Parse(date);
        }
    }
}
