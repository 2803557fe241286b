/*
 * Turns event-search XML responses into lists of HikEventEntry objects, and builds the XML request
 * bodies for such searches. parseXML reads each match, gives it a German display name through
 * translateValue, and keeps it only if it is dated within the last day of the local clock. The
 * caller's flag picks which of the two lists receives the entry. Both lists only grow: nothing
 * here clears them, so repeated calls keep adding entries and no duplicate check is made. The two
 * static builders produce the same CMSearchDescription document and differ only in whether the
 * searchID GUID is wrapped in braces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace QuaneVex.Agents.HikVisionStatusAgent
{
    /// <summary>
    /// encapsulates hik-event insights
    /// </summary>
    public class HikEventData
    {
        /// <summary>
        /// Filled by parseXML when its informational flag is false.
        /// </summary>
        private List<HikEventEntry> exceptionEvents = new List<HikEventEntry>();
        /// <summary>
        /// Filled by parseXML when its informational flag is true.
        /// </summary>
        private List<HikEventEntry> informationalEvents = new List<HikEventEntry>();

        /// <summary>
        /// returns a list of all exception events
        /// </summary>
        public List<HikEventEntry> ExceptionEvents
        {
            get { return exceptionEvents; }
            // Assigning a list here replaces what earlier parseXML calls collected, because
            // parseXML adds to whatever list the field holds at that moment.
            set { exceptionEvents = value; }
        }
        /// <summary>
        /// returns a list of all information events
        /// </summary>
        public List<HikEventEntry> InformationalEvents
        {
            get { return informationalEvents; }
            set { informationalEvents = value; }
        }

        /// <summary>
        /// parses the given XML document for event insights
        /// </summary>
        /// <param name="xmlData">the xml document with the event insights of the hik device</param>
        /// <param name="informational">true, if xmlData contains informational events only; false, otherwise</param>
        public void parseXML(string xmlData, Boolean informational)
        {
            XmlDocument doc = new XmlDocument();
            // LoadXml throws XmlException on malformed text, and that exception reaches the caller
            // before either list is touched.
            doc.LoadXml(xmlData);

            // Only the statuses OK and MORE are processed, and any other value leaves both lists
            // unchanged. If CMSearchResult or responseStatusStrg is absent, the indexer returns
            // null and reading InnerText throws NullReferenceException.
            if (doc["CMSearchResult"]["responseStatusStrg"].InnerText == "OK" ||
                doc["CMSearchResult"]["responseStatusStrg"].InnerText == "MORE")
            {
                // Each child of matchList is treated as one event and must contain a logDescriptor
                // element.
                foreach (XmlNode node in doc["CMSearchResult"]["matchList"])
                {
                    HikEventEntry evt = new HikEventEntry();
                    // metaId is read without a fallback, so a match lacking it throws and ends the
                    // loop. Entries already added by this call stay in the list.
                    evt.MetaId = node["logDescriptor"]["metaId"].InnerText;

                    // The first attempt parses with the current culture. The fallback accepts only
                    // the fixed pattern under the invariant culture, where T and Z are matched as
                    // literal characters. If both attempts fail, the second exception ends the
                    // whole parse.
                    try
                    {
                        evt.Date = DateTime.Parse(node["logDescriptor"]["StartDateTime"].InnerText);
                    } catch (Exception)
                    {
                        evt.Date = DateTime.ParseExact(node["logDescriptor"]["StartDateTime"].InnerText,
                            "yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    
                    // the localId node may be missing, fall back to N/A
                    try
                    {
                        // A missing localId makes the indexer return null, and the resulting
                        // NullReferenceException is what sends control to the fallback.
                        evt.LocalId = node["logDescriptor"]["localId"].InnerText;
                    }
                    catch (Exception) {
                        evt.LocalId = "N/A";
                    }

                    // paraType, userName and ipAddress have no fallback, so any one of them
                    // missing throws out of parseXML.
                    evt.ParaType = node["logDescriptor"]["paraType"].InnerText;
                    evt.Username = node["logDescriptor"]["userName"].InnerText;
                    evt.IpAddress = node["logDescriptor"]["ipAddress"].InnerText;
                    // The translation runs before the date filter, so it is also computed for
                    // entries that are then dropped.
                    evt.TranslatedName = translateValue(evt.MetaId);
                    
                    // only take events of the last 24 hours into account!
                    DateTime temp = evt.Date;
                    // The cutoff is exactly one day before the current local time, and entries
                    // equal to it are kept because of the >=. For example, at 12:00 an event at
                    // 12:00 the previous day is kept and one at 11:59 is dropped.
                    if (temp.CompareTo(DateTime.Now.AddDays(-1)) >= 0)
                    {
                        // The flag alone decides the target list. The event's own content is not
                        // inspected for this choice.
                        if (informational)
                        {
                            informationalEvents.Add(evt);
                        } else
                        {
                            exceptionEvents.Add(evt);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// translates the given metaId to a meaningful description
        /// </summary>
        /// <param name="metaId">the metaId string</param>
        /// <returns>a sanitized name representing the Id</returns>
        private string translateValue(string metaId)
        {
            // Stays empty when no pattern below matches, so callers get an empty string rather
            // than null.
            String translatedName = string.Empty;

            // Each test is a separate if, not else-if, so every pattern is checked and the last
            // matching one decides the result. For example, a metaId containing both hdError and
            // recordError ends up with the recordError text. Contains is an ordinal,
            // case-sensitive substring test.
            if (metaId.Contains("anrRecordException"))
            {
                translatedName = "ANR-Aufzeichnungsausnahme";
            } if (metaId.Contains("dialException"))
            {
                translatedName = "Drahtloswahl Ausnahme";
            } if (metaId.Contains("hdError"))
            {
                translatedName = "HDD Fehler";
            } if (metaId.Contains("hdFull"))
            {
                translatedName = "HDD Voll";
            } if (metaId.Contains("illlegealAccess"))
            {
                translatedName = "Unzulässige Anmeldung";
            } if (metaId.Contains("ipConflict"))
            {
                translatedName = "IP-Adresskonflikt";
            } if (metaId.Contains("ipcDisconnect"))
            {
                translatedName = "IP-Kamera trennen";
            } if (metaId.Contains("ipcIpConfilict"))
            {
                translatedName = "IP-Adresse des IPC-Konflikts";
            } if (metaId.Contains("ipcmCrash"))
            {
                translatedName = "IPCM Unnormaler Neustart";
            } if (metaId.Contains("netBroken"))
            {
                translatedName = "Netzw. getrennt";
            } if (metaId.Contains("poePowerException"))
            {
                translatedName = "PoE-Leistungsüberlastung";
            } if (metaId.Contains("recordError"))
            {
                translatedName = "Aufz./Erf.-Ausn.";
            } if (metaId.Contains("recordOverFLow"))
            {
                translatedName = "Rekord Pufferüberlauf";
            } if (metaId.Contains("spareException"))
            {
                translatedName = "Hot Spare-Ausnahme";
            } if (metaId.Contains("startIpcMasException"))
            {
                translatedName = "IPC-Bew.-Anal. Ausn.";
            } if (metaId.Contains("uploadDataCsException"))
            {
                translatedName = "Daten-Upload-Ausnahme";
            } if (metaId.Contains("viAndResMismatch"))
            {
                translatedName = "Auflösungskonflikt";
            } if (metaId.Contains("videoException"))
            {
                translatedName = "Video-Signal-Exception";
            } if (metaId.Contains("videoFormatMismatch"))
            {
                translatedName = "Abw. Ein-/Ausg.Videostandard";
            } if (metaId.Contains("videoLost"))
            {
                translatedName = "Videosignalverlust";
            } if (metaId.Contains("localUpdate"))
            {
                translatedName = "Lokal: Update";
            } if (metaId.Contains("devicePowerOn"))
            {
                translatedName = "Power On";
            } if (metaId.Contains("remoteUpgrade"))
            {
                translatedName = "Remote-Upgrade";
            } if (metaId.Contains("deviceRecycle"))
            {
                translatedName = "Local: Neustart";
            } if (metaId.Contains("remotePowerRecycle"))
            {
                translatedName = "Remote-Neustart";
            } if (metaId.Contains("remoteFormatHd"))
            {
                translatedName = "Remote: HDD-Init.";
            } if (metaId.Contains("remoteDelHdisk"))
            {
                translatedName = "remoteDelHdisk:HDD löschen";
            } if (metaId.Contains("remoteUnloadHdisk"))
            {
                translatedName = "HDD entladen";
            } if (metaId.Contains("localFormatDisk"))
            {
                translatedName = "Local: HDD init.";
            } if (metaId.Contains("remoteDelHdisk"))
            {
                translatedName = "remoteDelHdisk:HDD löschen";
            }
            return translatedName;
        }

        /// <summary>
        /// Builds a search request whose metaId is filter1 alone when filter2 equals string.Empty,
        /// or filter1 and filter2 joined by a slash otherwise. A null filter2 is not equal to
        /// string.Empty, so it takes the joining branch and yields filter1 followed by a slash.
        /// </summary>
        public static string constructXML(String filter1, String filter2, DateTime startDate, DateTime endDate) 
        {
            string xmlString = string.Empty;
            // The writer's using block ends before the buffer is read, so all pending output has
            // been written to the stream. ToArray still works on a MemoryStream after it has been
            // closed.
            using (var mStream = new MemoryStream())
            {
                // UTF8Encoding(false) emits no byte-order mark, so the decoded string starts
                // directly with the declaration.
                using (var xmlTextWriter = new XmlTextWriter(mStream, new UTF8Encoding(false))
                {
                    Formatting = Formatting.Indented
                })
                {
                    // The declaration is written as raw text, and the writer adds none of its own
                    // because WriteStartDocument is never called.
                    xmlTextWriter.WriteRaw("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    xmlTextWriter.WriteStartElement("CMSearchDescription");
                    // A fresh GUID makes each request's searchID different. This variant wraps it
                    // in braces.
                    xmlTextWriter.WriteElementString("searchID", "{" + Guid.NewGuid().ToString() + "}");
                    if (filter2 != string.Empty)
                    {
                        xmlTextWriter.WriteElementString("metaId", filter1 + "/" + filter2);
                    } else
                    {
                        xmlTextWriter.WriteElementString("metaId", filter1);
                    }
                    xmlTextWriter.WriteStartElement("timeSpanList");
                    xmlTextWriter.WriteStartElement("timeSpan");
                    // The DateTime is formatted as it is, with no time-zone conversion. The T and
                    // Z appear as literal characters, and the colons follow the current culture's
                    // time separator.
                    xmlTextWriter.WriteElementString("startTime", startDate.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    xmlTextWriter.WriteElementString("endTime", endDate.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    // The first call closes timeSpan, the second closes timeSpanList, and the one
                    // after maxResults closes the root element.
                    xmlTextWriter.WriteEndElement();
                    xmlTextWriter.WriteEndElement();
                    // Limits each request to at most 10 matches.
                    xmlTextWriter.WriteElementString("maxResults", "10");
                    xmlTextWriter.WriteEndElement();
                }
                xmlString = Encoding.UTF8.GetString(mStream.ToArray());
            }
            return xmlString;
        }

        /// <summary>
        /// Produces the same document as constructXML, except that the searchID GUID is written
        /// without braces.
        /// </summary>
        public static string constructXML2(String filter1, String filter2, DateTime startDate, DateTime endDate)
        {
            string xmlString = string.Empty;
            using (var mStream = new MemoryStream())
            {
                using (var xmlTextWriter = new XmlTextWriter(mStream, new UTF8Encoding(false))
                {
                    Formatting = Formatting.Indented
                })
                {
                    xmlTextWriter.WriteRaw("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    xmlTextWriter.WriteStartElement("CMSearchDescription");
                    xmlTextWriter.WriteElementString("searchID", Guid.NewGuid().ToString());
                    if (filter2 != string.Empty)
                    {
                        xmlTextWriter.WriteElementString("metaId", filter1 + "/" + filter2);
                    }
                    else
                    {
                        xmlTextWriter.WriteElementString("metaId", filter1);
                    }
                    xmlTextWriter.WriteStartElement("timeSpanList");
                    xmlTextWriter.WriteStartElement("timeSpan");
                    xmlTextWriter.WriteElementString("startTime", startDate.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    xmlTextWriter.WriteElementString("endTime", endDate.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    xmlTextWriter.WriteEndElement();
                    xmlTextWriter.WriteEndElement();
                    xmlTextWriter.WriteElementString("maxResults", "10");
                    xmlTextWriter.WriteEndElement();
                }
                xmlString = Encoding.UTF8.GetString(mStream.ToArray());
            }
            return xmlString;
        }
    }

    /// <summary>
    /// represents a single event entry
    /// </summary>
    public class HikEventEntry
    {
        private String metaId = string.Empty;
        private string translatedName = string.Empty;
        /// <summary>
        /// Stays DateTime.MinValue until parseXML assigns the parsed start time.
        /// </summary>
        private DateTime date = DateTime.MinValue;
        /// <summary>
        /// parseXML sets this to N/A when the response has no localId element.
        /// </summary>
        private string localId = String.Empty;
        private string paraType = String.Empty;
        private string username = String.Empty;
        private string ipAddress = String.Empty;

        /// <summary>
        /// returns the meta-Id of the event (unforceably representing the event)
        /// </summary>
        public string MetaId
        {
            get { return metaId; }
            set { metaId = value; }
        }
        /// <summary>
        /// returns the datetime of the event
        /// </summary>
        public DateTime Date
        {
            get { return date; }
            set { date = value; }
        }
        /// <summary>
        /// returns the localId of the event, or N/A
        /// </summary>
        public string LocalId
        {
            get { return localId; }
            set { localId = value; }
        }
        /// <summary>
        /// returns the paraType of the event
        /// </summary>
        public string ParaType
        {
            get { return paraType; }
            set { paraType = value; }
        }
        /// <summary>
        /// returns the username of the event
        /// </summary>
        public string Username
        {
            get { return username; }
            set { username = value; }
        }
        /// <summary>
        /// returns the ipAddress of the hik-vision device
        /// </summary>
        public string IpAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }
        /// <summary>
        /// returns the common name of the event
        /// </summary>
        public string TranslatedName
        {
            // Empty when translateValue found no known pattern in the metaId.
            get { return translatedName; }
            set { translatedName = value; }
        }
    }
}
