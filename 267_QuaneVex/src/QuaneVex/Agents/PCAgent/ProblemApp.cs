/*
 * Extracts an application name and path from a Windows event's XML. The first Data value is taken
 * as the name, and the first Data value whose parent directory exists on disk becomes the path.
 * Count starts at 1 and is not changed by parsing.
 */
using System;
using System.Xml.Linq;
using System.IO;

namespace QuaneVex.Agents.PCAgent
{
    class ProblemApp
    {
        private string appName = string.Empty;
        private string appPath = string.Empty;

        private int count = 1;

        public string AppName
        {
            get { return appName; }
            set { appName = value; }
        }

        public string AppPath
        {
            get { return appPath; }
            set { appPath = value; }
        }

        public int Count
        {
            get { return this.count; }
            set { this.count = value; }
        }


        public void parseAppData(string xml)
        {
            XDocument doc = XDocument.Parse(xml);
            var ns = "{http://schemas.microsoft.com/win/2004/08/events/event}";
            int varcounter = 0;
            var d1 = doc.Descendants(ns + "Data");
            foreach (var item in d1)
            {

                if (varcounter == 0)
                {
                    this.appName = item.Value;
                }

                try
                {
                    // Values that are not valid paths can make GetDirectoryName throw, and those
                    // values are skipped. The loop stops at the first existing directory, so later
                    // values are never examined.
                    if (Directory.Exists(Path.GetDirectoryName(item.Value)))
                    {
                        this.appPath = item.Value;
                        return;
                    }
                }
                catch (Exception)
                {
                }
                varcounter++;

            }


        }


    }
}
