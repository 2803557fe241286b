/*
 * Parses a Windows boot or standby-resume event's XML into start and end times, a duration, a
 * degradation time and an affected flag. The caller must set IsStandby before calling
 * parseBootDataFromEvent, because that flag decides which Data names are read. The other values
 * are exposed read-only. Values absent from the event keep their defaults of DateTime.MinValue, -1
 * and false.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace QuaneVex.Agents.PCAgent
{
    class BootInformation
    {
        private DateTime startTime = DateTime.MinValue;
        private DateTime endTime = DateTime.MinValue;

        private bool affected;

        /// <summary>
        /// Shows whether Standby or Reboot
        /// </summary>
        private bool isStandby;

        /// <summary>
        /// Here and in degradationTime, -1 means the event did not supply the value.
        /// degradationTime is filled only for standby events.
        /// </summary>
        private double durationInSeconds = -1;
        private double degradationTime = -1;



        public DateTime StartTime
        {
            get { return startTime; }
        }

        public DateTime EndTime
        {
            get { return endTime; }

        }

        public bool Affected
        {
            get { return affected; }
        }

        public double DurationInSeconds
        {
            get { return durationInSeconds; }

        }

        public double DegradationTime
        {
            get { return degradationTime; }
        }

        public bool IsStandby
        {
            get { return isStandby; }
            set { isStandby = value; }
        }




        public void parseBootDataFromEvent(string xml)
        {
            XDocument doc = XDocument.Parse(xml);
            var ns = "{http://schemas.microsoft.com/win/2004/08/events/event}";




            var d1 = doc.Descendants(ns + "Data");
            // Each Data element is matched by its Name attribute. DateTime, double and bool parse
            // failures are not caught and reach the caller.
            for (int i = 0; i < d1.Count(); i++)
            {
                var item = d1.Skip(i).First();
                string atrName = item.Attribute("Name").Value;
                if (isStandby)
                {

                    if (atrName == "ResumeStartTime")
                    {
                        this.startTime = DateTime.Parse(item.Value);
                    }
                    if (atrName == "ResumeEndTime")
                    {
                        this.endTime = DateTime.Parse(item.Value);
                    }
                    // StandbyResumeTotal and TotalTime both write the duration, so whichever
                    // appears later in the event wins.
                    if (atrName == "StandbyResumeTotal")
                    {
                        this.durationInSeconds = Math.Round((double.Parse(item.Value) / 1000), 1);
                    }
                    if (atrName == "TotalTime")
                    {
                        this.durationInSeconds = Math.Round((double.Parse(item.Value) / 1000), 1);
                    }
                    if (atrName == "DegradationTime")
                    {
                        this.degradationTime = Math.Round((double.Parse(item.Value) / 1000), 1);
                    }
                    if (atrName == "StandbyIsDegradation")
                    {
                        // bool.Parse accepts only true or false, in any letter case; anything else
                        // throws.
                        this.affected = bool.Parse(item.Value);
                    }

                }
                else
                {
                    if (atrName == "BootStartTime")
                    {
                        this.startTime = DateTime.Parse(item.Value);
                    }
                    if (atrName == "BootEndTime")
                    {
                        this.endTime = DateTime.Parse(item.Value);
                    }
                    if (atrName == "BootTime")
                    {
                        // Boot time in milliseconds becomes seconds at one decimal: 31870 gives
                        // 31.87, which rounds to 31.9.
                        this.durationInSeconds = Math.Round((double.Parse(item.Value) / 1000), 1);
                    }
                    if (atrName == "BootIsDegradation")
                    {
                        this.affected = bool.Parse(item.Value);
                    }

                }


            }

        }


    }
}
