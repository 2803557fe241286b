/*
 * Static helpers that sort event log names into tree positions and build tree nodes for
 * EventLogDataProvider. The dash count from countOccurences, together with whether a slash is
 * present, decides whether a name is a flat protocol, a one-level folder or a three-level channel
 * structure; getMetaProtocolName may first swap in the owning provider's name. GetDisplayName asks
 * wevtapi for a classic log's display name through a session handle taken by reflection.
 * getMsgFromEventXML pulls a message out of event XML.
 */
using NLog;
using System.Diagnostics.Eventing.Reader;
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;

namespace QuaneVex.RemoteManagement.DataProvider.eventlog
{
    class EventLogTool
    {
        /// <summary>
        /// Writes at most bufferSize characters into displayName and returns false on failure, in
        /// which case GetDisplayName falls back to the log name.
        /// </summary>
        [DllImport("wevtapi.dll", CharSet = CharSet.Unicode)]
        private static extern bool EvtIntGetClassicLogDisplayName(
            IntPtr session, // might be IntPtr.Zero
            [MarshalAs(UnmanagedType.LPWStr)] string logName,
            int locale, // use zero for current user locale
            int flags, // always zero
            int bufferSize,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder displayName,
            out int bufferUsed);

        /// <summary>
        /// Exact, case-sensitive match against five names; any other spelling is treated as a
        /// non-classic log.
        /// </summary>
        public static bool isWindowsProtocol(string log)
        {
            if (log == "Application" || log == "Security" || log == "Setup" || log == "System" || log == "ForwardedEvents")
                return true;
            return false;
        }
        public static bool hasKnownDisplayName(string log)
        {
            if (log == "OAlerts" || log == "HardwareEvents")
                return true;
            return false;
        }
        /// <summary>
        /// "Abc" or "Abc-Def" pass, while "Abc/Debug" (has a slash) and "A-B-C" (two dashes) fail.
        /// </summary>
        public static bool isProtocol(string logFile, int countedDashes)
        {
            bool isProtocol = false;


            if (countedDashes <= 1)
                if (!logFile.Contains("/"))
                    isProtocol = true;

            return isProtocol;
        }

        /// <summary>
        /// "Abc/Operational" passes, while "A-B-C/Debug" fails because it has two dashes.
        /// </summary>
        public static bool isSimpleFolder(string logFile, int countedDashes)
        {
            bool isFolder = false;

            if (countedDashes <= 1)
                if (logFile.Contains("/"))
                    isFolder = true;
            return isFolder;
        }

        /// <summary>
        /// "A-B-C/Debug" passes; "A-B/Debug" fails because it has only one dash.
        /// </summary>
        public static bool isChannelStructure(string logFile, int countedDashes)
        {
            bool isFolder = false;

            if (countedDashes >= 2)
                if (logFile.Contains("/"))
                    isFolder = true;

            return isFolder;
        }

        //we count "-" occurrences to determine if we have a complex structur
        //eg. Micros-Windows-HAL/Debug and VHD-Hyper-V-Guest-Drivers/AnalyticDebug
        public static int countOccurences(string text, string searchWord)
        {
            int count = 0;
            try
            {
                // Counts matches by how much shorter the text gets when they are removed.
                // "A-B-C/Debug" is 11 characters and 9 without dashes, so (11 - 9) / 1 = 2. Null
                // or empty input throws inside the try and yields 0.
                count = (text.Length - text.Replace(searchWord, string.Empty).Length) / searchWord.Length;
            }
            catch (Exception ex) { }
            return count;
        }

        //logInfo:
        //Micros-Windows-HAL/Debug -> Micros-Windows-HAL
        //VHD-Hyper-V-Guest-Drivers/AnalyticDebug ->VHD-Hyper-V
        public static string getMetaProtocolName(string logInfo, EventLogSession session)
        {
            string metaName = string.Empty;
            string name = logInfo;
            string rest = string.Empty;
            try
            {
                // For "A-B/Debug", name becomes "A-B" and rest becomes "/Debug"; without a slash,
                // name is the whole input and rest stays empty.
                if (logInfo.Contains("/"))
                {
                    name = name.Remove(name.IndexOf("/"));
                    rest = logInfo.Substring(logInfo.IndexOf("/"));
                }
                try
                {
                    using (EventLogConfiguration elogconf = new EventLogConfiguration(logInfo, session))
                    {
                        // Get the list of Event log providers that might publish to this channel.
                        String providerName = elogconf.OwningProviderName;
                        // The owning provider name becomes the result; its display name replaces
                        // it only when that display name contains a dash, with trailing NUL
                        // characters trimmed.
                        if (!String.IsNullOrEmpty(providerName))
                        {
                            metaName = providerName;
                            ProviderMetadata pmd = new ProviderMetadata(providerName, session, null);
                            if (!String.IsNullOrEmpty(pmd.DisplayName))
                            {
                                if (pmd.DisplayName.Contains("-"))
                                {
                                    metaName = pmd.DisplayName.TrimEnd('\0');
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    NLog.Fluent.Log.Debug("getMetaProtocolName , error for " + logInfo + ",Error: " + ex.Message);
                }
            }
            catch (Exception ex) { }
            // With no provider found, name + rest rebuilds the input. A provider "X-Y" for
            // "A-B/Debug" gives "X-Y/A-B/Debug", and a provider equal to "A-B" in any case gives
            // "A-B/Debug".
            if (String.IsNullOrEmpty(metaName))
            {
                metaName = name;
            }
            else
            {
                if (!String.IsNullOrEmpty(name) && !metaName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    metaName += "/" + name;
                }

            }
            return metaName + rest;
        }

        public static EventProtocolPayload constructEventFolder(string name, string displayName)
        {
            EventProtocolPayload ePF = new EventProtocolPayload();
            ePF.Type = EventType.Folder;
            ePF.Name = name;
            ePF.DisplayName = displayName;

            return ePF;
        }

        public static EventProtocolPayload constructEventProtocol(string name, string displayName, long sizeInBytes, long eventCount)
        {
            EventProtocolPayload ePP = new EventProtocolPayload();
            ePP.Type = EventType.Protocol;
            ePP.Name = name;
            ePP.DisplayName = displayName;
            ePP.EventCount = eventCount;
            ePP.SizeBytes = sizeInBytes;
            return ePP;
        }

        public static string getMsgFromEventXML(string xml)
        {
            string msg = string.Empty;
            try
            {
                System.Xml.XmlDocument eventLogXml = new System.Xml.XmlDocument();
                // The event XML uses this default namespace, so the child lookups below must name
                // it to match.
                string xmlns = "http://schemas.microsoft.com/win/2004/08/events/event";
                eventLogXml.LoadXml(xml);

                System.Xml.XPath.XPathNavigator nav = eventLogXml.CreateNavigator();
                // A MoveToChild that finds nothing leaves the navigator where it was, so the value
                // then comes from the last node reached. A parse error returns the empty string.
                nav.MoveToFirstChild();
                nav.MoveToChild("EventData", xmlns);
                nav.MoveToChild("Data", xmlns);
                msg = nav.Value;
            }
            catch (Exception ex) { }
            return msg;
        }

        public static String GetDisplayName(EventLogSession session, String logName)
        {
            // The buffer holds 512 characters and its capacity is passed as the size, so longer
            // display names make the call fail and the log name is returned.
            var result = new StringBuilder(512);
            var bufferUsed = 0;

            var status = EvtIntGetClassicLogDisplayName(
                GetSessionHandle(session).DangerousGetHandle(),
                logName,
                0, // current user locale
                0, // always zero
                result.Capacity,
                result,
                out bufferUsed);

            if (status)
                return result.ToString();
            else
                return logName;
        }

        private static SafeHandle GetSessionHandle(EventLogSession session)
        {
            Type type = session.GetType();
            // Reads EventLogSession's non-public Handle property by reflection to obtain the
            // native session handle the wevtapi call needs.
            PropertyInfo property = type.GetProperty("Handle", BindingFlags.NonPublic | BindingFlags.Instance);
            return (SafeHandle)property.GetValue(session);
        }
    }
}
