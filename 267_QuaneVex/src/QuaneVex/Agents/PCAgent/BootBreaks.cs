/*
 * Reads one Windows event's XML and keeps four named Data values: a name, a display name, a device
 * name, and a total time converted from milliseconds to seconds. The caller creates an instance,
 * calls parseBootBreak once per event, then reads the properties. Any value the event lacks keeps
 * its default.
 */
using System;
using System.Xml.Linq;

namespace QuaneVex.Agents.PCAgent
{
    class BootBreaks
    {
        private string name = string.Empty;
        private string displayName = string.Empty;
        /// <summary>
        /// Stays -1 when the event has no TotalTime entry, so -1 marks a missing time.
        /// </summary>
        private double startTimeInSeconds = -1;
        private string deviceName = string.Empty;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        public double StartTimeInSeconds
        {
            get { return startTimeInSeconds; }
            set { startTimeInSeconds = value; }
        }

        public string DeviceName
        {
            get { return deviceName; }
            set { deviceName = value; }
        }




        public void parseBootBreak(string xml)
        {
            XDocument doc = XDocument.Parse(xml);
            var ns = "{http://schemas.microsoft.com/win/2004/08/events/event}";

            var d1 = doc.Descendants(ns + "Data");
            foreach (var item in d1)
            {
                // Each Data element is expected to carry a Name attribute, because one without it
                // makes this lookup throw.
                string atrName = item.Attribute("Name").Value;
                if (atrName == "Name")
                {
                    this.name = item.Value;
                }
                if (atrName == "FriendlyName")
                {
                    this.displayName = item.Value;
                }
                if (atrName == "TotalTime")
                {
                    // Converts milliseconds to seconds at one decimal: 4560 becomes 4.56, which
                    // rounds to 4.6.
                    this.startTimeInSeconds = Math.Round((double.Parse(item.Value) / 1000), 1);
                }
                if (atrName == "DeviceFriendlyName")
                {
                    this.deviceName = item.Value;
                }


            }


        }


    }
}
