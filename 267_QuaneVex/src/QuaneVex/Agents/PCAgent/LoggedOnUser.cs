/*
 * Builds a logon record from a Windows logon event's XML, holding the account name, the logon
 * type, and the time the caller passes in rather than one read from the XML.
 */
using System;
using System.Xml.Linq;
using QuaneVex.Agents.Helpers.EventLog;

namespace QuaneVex.Agents.PCAgent
{
    class LoggedOnUser
    {
        private string accountName = string.Empty;
        private DateTime logonTime = DateTime.MinValue;
        private LogonType logonType;

        public string AccountName
        {
            get { return accountName; }
            set { accountName = value; }
        }

        public DateTime LogonTime
        {
            get { return logonTime; }
            set { logonTime = value; }
        }

        public LogonType LogonType
        {
            get { return logonType; }
            set { logonType = value; }
        }



        public void parseLoggedOnUserData(string xml, DateTime eventTime)
        {
            XDocument doc = XDocument.Parse(xml);
            var ns = "{http://schemas.microsoft.com/win/2004/08/events/event}";
            var d1 = doc.Descendants(ns + "Data");
            foreach (var item in d1)
            {
                string atrName = item.Attribute("Name").Value;
                if (atrName == "TargetUserName")
                {
                    this.AccountName = item.Value;
                }
                if (atrName == "TargetDomainName")
                {
                    this.AccountName = item.Value + @"\" + this.AccountName;
                }
                if (atrName == "LogonType")
                {
                     // The number is cast straight to the enum, so a value with no matching
                     // LogonType member is kept as it is.
                     this.logonType = (LogonType)int.Parse(item.Value.ToString());
                }

            }

            this.logonTime = eventTime;
        }


    }
}
