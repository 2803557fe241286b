using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using log4net;
using System.Threading;
using System.Security.Principal;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using HackAlertAgent;
using LogonType = HackAlertAgent.LogonType;

namespace QuaneVex.Agents.HackAlertAgent
{
    public class HackAlertFunctions
    {
        static readonly ILog log4 = LogManager.GetLogger(typeof(HackAlertAgent));

        private const string HACK_MSG_LOCAL = "{0} hack alerts came from username {1}/{2} ,LogonType:{3} ";

        private const string HACK_MSG = "{0} hack alerts came from ip {3}:{5} with username {1}/{2}, LogonType:{4} ";
        private const string HACK_MSG_WORK = "{0} hack alerts came from host {3} with username {1}/{2}, LogonType:{4} ";

        private const string logName = "SEHA";
        private int globalHackCount;

        private List<int> errorCodes = new List<int>();
        private List<int> legacyErrorCodes = new List<int>();
        private List<HackEntry> hackEntries = new List<HackEntry>();


        private object lockObj = false;


        private DateTime lastEvent = DateTime.MinValue;
        private string lastUsernameCombination = String.Empty;

        private int interval = -1;

        public HackAlertFunctions()
        {
            try
            {
                if(System.Diagnostics.EventLog.SourceExists(logName))
                {
                    System.Diagnostics.EventLog.DeleteEventSource(logName);
                }
            }
            catch (Exception)
            {
            }


            legacyErrorCodes.Add(529);
            legacyErrorCodes.Add(530);
            legacyErrorCodes.Add(531);
            legacyErrorCodes.Add(532);
            legacyErrorCodes.Add(533);
            legacyErrorCodes.Add(534);
            legacyErrorCodes.Add(535);
            legacyErrorCodes.Add(536);
            legacyErrorCodes.Add(537);
            legacyErrorCodes.Add(539);


            errorCodes.Add(644);
            errorCodes.Add(672);
            errorCodes.Add(676);
            errorCodes.Add(680);
            errorCodes.Add(681);
            errorCodes.Add(4625);
            errorCodes.Add(4740);
            errorCodes.Add(4768);
            errorCodes.Add(4773);
            errorCodes.Add(4772);
            errorCodes.Add(4771);
            errorCodes.Add(4776);
            errorCodes.Add(5461);
        }

        /// <summary>
        /// Counts failed logon events in the last interval minutes and sets the result state. It is
        /// critical above maxHackValues and a warning otherwise, including when no events are
        /// found.
        /// </summary>
        public Result getHackAlertStatus(int interval, int maxHackValues, Result result)
        {
            // The same instance is reused across runs, so all per-run state is reset before events
            // are read.
            hackEntries.Clear();

            lastEvent = DateTime.MinValue;
            lastUsernameCombination = String.Empty;
            globalHackCount = 0;

            StringBuilder message = new StringBuilder();

            this.interval = interval;

            try
            {
                // Audit settings are applied on each run. A failure there must not stop the event
                // check.
                initAuditSettings(false, result);
            }
            catch(Exception)
            {
            }

            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(maxHackValues, MeasurementUnit.Number);
            }

            try
            {
                System.Collections.Generic.List<EventData> security = getLastEventsFromNewLog(interval);
                addEventsToGlobalHackList(security);

                ResultValue countResultValue = null;

                if (globalHackCount > 0)
                {
                    // Sorted with the largest Count first, so the first 25 hacklist values are the
                    // most frequent sources.
                    hackEntries.Sort(mySortFunction);

                    // The threshold is compared against globalHackCount, which is the total of all
                    // kept events and not the Count of a single entry.
                    if (globalHackCount > maxHackValues)
                    {
                        result.State = ResultState.CriticalState;

                        countResultValue = new ResultValue(ResultState.CriticalState);
                        message.AppendLine(globalHackCount.ToString() + " issues in the last " + interval.ToString() + " minutes");
                        
                        int maxShown = 0;
                        foreach (HackEntry entry in hackEntries)
                        {
                            ResultValue value = new ResultValue(ResultState.OkState);
                            value.addValue("count", entry.Count.ToString());
                            value.addValue("domain", entry.Domain.ToString());
                            value.addValue("user", entry.Username.ToString());
                            value.addValue("logontype", entry.LogonType.ToString());

                            if (entry.IsLocal)
                            {                                
                                message.AppendLine(String.Format(HACK_MSG_LOCAL, entry.Count, entry.Domain, entry.Username, entry.LogonType));
                            }
                            else
                            {
                                if(!String.IsNullOrEmpty(entry.Workstation))
                                {
                                    value.addValue("workstation", entry.Workstation);
                                }

                                // "-" as the IP means no network address was logged, so the entry
                                // is reported by host name.
                                if (entry.IpAddress == "-")
                                {
                                    message.AppendLine(String.Format(HACK_MSG_WORK, entry.Count, entry.Domain, entry.Username, entry.Workstation, entry.LogonType));
                                }
                                else
                                {
                                    value.addValue("ip", entry.IpAddress.ToString());

                                    if (entry.Port != 0)
                                    {
                                        value.addValue("port", entry.Port.ToString());
                                    }

                                    message.AppendLine(String.Format(HACK_MSG, entry.Count, entry.Domain, entry.Username, entry.IpAddress, entry.LogonType, entry.Port));
                                }
                            }

                            // At most 25 entries go into hacklist. Every entry still goes into the
                            // message text.
                            if(maxShown < 25)
                            {
                                result.addValue("hacklist", value);
                            }

                            maxShown++;
                        }

                        // maxShown ends equal to the number of entries. For example, 30 entries
                        // gives 25 hacklist values and amount 30.
                        if(maxShown > 25)
                        {
                            ResultValue toMany = new ResultValue(ResultState.OkState);
                            toMany.addValue("amount", maxShown);
                            result.addValue("tooManyErr", toMany);
                        }
                    }
                    else
                    {
                        countResultValue = new ResultValue(ResultState.WarningState);
                        result.State = ResultState.WarningState;

                        message.AppendLine(globalHackCount.ToString() + " issues in the last " + interval.ToString() + " minutes");
                    }

                    result.MeasurementValues.setValue("Hack Count", globalHackCount);
                }
                else
                {
                    result.State = ResultState.WarningState;

                    countResultValue = new ResultValue(ResultState.WarningState);
                    result.MeasurementValues.setValue("Hack Count", 0);
                    message.AppendLine("No security issues in the last " + interval.ToString() + " minutes");
                }

                // countResultValue is set in every branch above, so it is not null here.
                countResultValue.addValue("count", globalHackCount.ToString());
                countResultValue.addValue("interval", interval.ToString());
                result.addValue("hackInfo", countResultValue);
            }
            catch (Exception e)
            {
                result.State = ResultState.CriticalState;

                message.AppendLine("--ERROR: An unknown error occured during the execution of our Hack Alert check!");

                log4.Error("HackAlert functions, read entries", e);

                ResultValue unknownErr = new ResultValue(ResultState.CriticalState);
                result.addValue("unknownErr", unknownErr);
            }

            result.Message = message.ToString();

            return result;
        }

        private int mySortFunction(HackEntry obj1, HackEntry obj2)
        {
            return obj2.Count.CompareTo(obj1.Count);
        }

        
        /// <summary>
        /// Returns null if the XML cannot be parsed or lacks Event/EventData. The caller skips null
        /// entries.
        /// </summary>
        private HackEntry getHackEntryFromNewEventLogXML(string xml)
        {
            HackEntry entry = new HackEntry();

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                foreach (XmlNode node in doc["Event"]["EventData"].ChildNodes)
                {
                    switch (node.Attributes["Name"].InnerText)
                    {
                        case "SubjectUserName":
                            entry.Username = node.InnerText;
                            break;
                        case "SubjectDomainName":
                            entry.Domain = node.InnerText;
                            break;
                        case "TargetDomainName":
                            // Target names override the Subject names unless they are empty or
                            // "-". This works whatever order the data elements come in.
                            if (!String.IsNullOrEmpty(node.InnerText) && node.InnerText != "-")
                            {
                                entry.Domain = node.InnerText;
                            }
                            break;
                        case "TargetUserName":
                            if (!String.IsNullOrEmpty(node.InnerText) && node.InnerText != "-")
                            {
                                entry.Username = node.InnerText;
                            }
                            break;
                        case "ProcessName":
                            entry.Process = node.InnerText;
                            break;
                        case "LogonType":
                            entry.LogonType = (LogonType)Int32.Parse(node.InnerText);
                            break;
                        case "IpAddress":
                            entry.IpAddress = node.InnerText;
                            break;
                        case "IpPort":
                            if (!String.IsNullOrEmpty(node.InnerText) && node.InnerText != "-")
                            {
                                entry.Port = Int32.Parse(node.InnerText);
                            }
                            break;
                        case "WorkstationName":
                            entry.Workstation = node.InnerText;

                            // The workstation fills Domain only if no domain has been read yet. A
                            // domain element that comes later still overwrites it.
                            if (String.IsNullOrEmpty(entry.Domain))
                            {
                                entry.Domain = node.InnerText;
                            }
                            break;
                        default:
                            break;
                    }
                   
                }
            }
            catch (Exception e)
            {
                log4.Debug("HackAlert, xml event parsing failed", e);
                entry = null;
            }

            return entry;
        }

        /// <summary>
        /// Fields are read by position in the replacement strings. For example, index 5 is the
        /// target user, 10 the logon type, 19 the IP and 20 the port.
        /// </summary>
        private HackEntry getHackEntryFromReplacementStrings(string[] replacementStrings)
        {
            HackEntry entry = new HackEntry();
         
            try
            {

                for (int i = 0; i < replacementStrings.Length; i++)
                {
                    switch (i)
                    {
                        case 1:
                            entry.Username = replacementStrings[i];
                            break;
                        case 2:
                            entry.Domain = replacementStrings[i];
                            break;
                        case 5:
                            string username = replacementStrings[i];

                            if (!String.IsNullOrEmpty(username) && username != "-")
                            {
                                entry.Username = username;
                            }

                            break;
                        case 6:
                            string domain = replacementStrings[i];

                            if (!String.IsNullOrEmpty(domain) && domain != "-")
                            {
                                entry.Domain = domain;
                            }
                            break;
                        case 10:
                            entry.LogonType = (LogonType)Int32.Parse(replacementStrings[i]);
                            break;
                        case 13:
                            entry.Workstation = replacementStrings[i];

                            if (String.IsNullOrEmpty(entry.Domain))
                            {
                                entry.Domain = entry.Workstation;
                            }
                            break;
                        case 18:
                            entry.Process = replacementStrings[i];
                            break;
                        case 19:
                            entry.IpAddress = replacementStrings[i];
                            break;
                        case 20:
                            string port = replacementStrings[i];
                            if (!String.IsNullOrEmpty(port) && port != "-")
                            {
                                entry.Port = Int32.Parse(port);
                            }
                            break;
                        default:
                            break;
                    }
                }

                // The group lookup can throw for accounts that are not resolvable, so failure just
                // leaves Group empty.
                try
                {
                    entry.Group = getGroupFromUser(entry.Username, entry.Domain);
                }
                catch(Exception)
                {
                    entry.Group = String.Empty;
                }
            }
            catch(Exception e)
            {
                log4.Debug("HackAlert, replacement string parsing", e);
            }


            return entry;
        }

        private HackEntry getHackEntryFromEventLogEntry(string msg)
        {
            HackEntry entry = new HackEntry();

            StringReader reader = new StringReader(msg);
            string line = string.Empty;

            while((line = reader.ReadLine()) != null)
            {
                // && binds tighter than ||, so the "Caller" exclusion applies only to the
                // "Domain:" test.
                if(line.Contains("Kontodomäne:") || line.Contains("Arbeitsstation:") || line.Contains("Domäne:") || line.Contains("Domain:") && !line.Contains("Caller"))
                {
                    // Only the text between the first and second colon is kept.
                    string[] lines = line.Split(new string[]{":"}, StringSplitOptions.None);
                    entry.Domain = lines[1].Trim();
                }
                else if(line.Contains("Anmeldetyp:") || line.Contains("Logon Type:"))
                {
                    string[] lines = line.Split(new string[]{":"}, StringSplitOptions.None);
                    entry.LogonType = (LogonType)Int32.Parse(lines[1].Trim());
                }
                else if(line.Contains("Kontoname:") || line.Contains("Benutzername:") || line.Contains("Anmeldekonto:") || line.Contains("User Name:") 
                    || line.Contains("Account Name:") && !line.Contains("Caller"))
                {
                    string[] lines = line.Split(new string[]{":"}, StringSplitOptions.None);
                    entry.Username = lines[1].Trim();
                }
                else if(line.Contains("Quellnetzwerkadresse:") || line.Contains("Source Network Address:"))
                {
                    string[] lines = line.Split(new string[]{":"}, StringSplitOptions.None);
                    if (!String.IsNullOrEmpty(lines[1].Trim()) && lines[1].Trim() != "-")
                    {
                        entry.IpAddress = lines[1].Trim();
                    }
                }
                else
                {
                    if(line.Contains("Arbeitsstationsname:") || line.Contains("Workstation Name:"))
                    {
                        string[] lines = line.Split(new string[]{":"}, StringSplitOptions.None);
                        entry.IpAddress = lines[1].Trim();
                    }

                    if(line.Contains("Quellport:") || line.Contains("Source Port:"))
                    {
                        string[] lines = line.Split(new string[]{":"}, StringSplitOptions.None);

                        int port = -1;

                        Int32.TryParse(lines[1].Trim(), out port);

                        entry.Port = port;
                    }
                }

            }

            return entry;
        }

        private string getGroupFromUser(string user, string domain)
        {
            // Only the first group of the user is returned.
            WindowsIdentity WinIdentity = new WindowsIdentity(user + "@" + domain);

            foreach(IdentityReference reference in WinIdentity.Groups)
            {
                return reference.Translate(typeof(NTAccount)).ToString();
            }

            return String.Empty;
        }

        private System.Collections.Generic.List<EventData> getLastEventsFromNewLog(int interval)
        {
            // Two queries are made, one for each list of event IDs, and their results are merged
            // into a single list.
            System.Collections.Generic.List<EventData> combinedList = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Security", String.Empty, new TimeSpan(0, interval, 0), new System.Collections.Generic.List<QuaneVex.Agents.Helpers.EventLog.EventLevel>(), errorCodes);

            System.Collections.Generic.List<EventData> legacyList = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Security", String.Empty, new TimeSpan(0, interval, 0), new System.Collections.Generic.List<QuaneVex.Agents.Helpers.EventLog.EventLevel>(), legacyErrorCodes);

            try
            {
                combinedList.AddRange(legacyList);
            }
            catch (Exception e)
            {
                log4.Debug("Could not combine legacy list with current list", e);
            }

            System.Collections.Generic.List<EventData> newList = new List<EventData>();
            foreach(EventData entry in combinedList)
            {
                if(entry.EventLevelState == QuaneVex.Agents.Helpers.EventLog.EventLevel.Critical ||
                    entry.EventLevelState == QuaneVex.Agents.Helpers.EventLog.EventLevel.Error ||
                    entry.EventLevelState == QuaneVex.Agents.Helpers.EventLog.EventLevel.Information)
                {
                    // Events that mention the agent's own processes are dropped, so the agent does
                    // not count itself.
                    if (!entry.FullMsg.Contains("QuaneVexPowerShellWrapper.exe") && !entry.FullMsg.Contains("ClientAgentContainerService.exe"))
                    {
                        newList.Add(entry);
                    }
                }
            }

            return newList;
        }

        private void addEventsToGlobalHackList(System.Collections.Generic.List<EventData> eventEntries)
        {
            try
            {
                foreach (EventData entry in eventEntries)
                {
                    HackEntry temp = getHackEntryFromNewEventLogXML(entry.XmlData);

                    if (temp == null)
                    {
                        continue;
                    }

                    temp.Occured = entry.EventWritten;

                    // Entries with logon type SystemOnly (0) are never counted. This also applies
                    // when the event has no LogonType field.
                    if (temp.LogonType != LogonType.SystemOnly)
                    {
                        if (temp.Process.Contains("QuaneVexPowerShellWrapper.exe"))
                        {
                            log4.Debug("Filtered through process:  QuaneVexPowerShellWrapper");
                            continue;
                        }
                        if (temp.Process.Contains("ClientAgentContainerService.exe"))
                        {
                            log4.Debug("Filtered through process:  ClientAgentContainerService");
                            continue;
                        }

                        // Events that have neither an IP nor a workstation, or that have no user,
                        // are skipped.
                        if (((temp.IpAddress == "-" || temp.IpAddress.Contains("-") || temp.IpAddress == String.Empty) && temp.Workstation == "-") || temp.Username == "-")
                        {
                            log4.Debug("Filtered trough IP, ip: " + temp.IpAddress + " user:" + temp.Username + " workstat:" + temp.Workstation);
                            continue;
                        }

                        // An event with the same time and the same user, IP and domain as the one
                        // just before it is treated as a duplicate. Only consecutive events are
                        // compared.
                        if (temp.Occured == lastEvent && ((temp.Username + temp.IpAddress + temp.Domain) == lastUsernameCombination))
                        {
                            log4.Debug("ignored due to last event check!");
                            log4.Debug("Occured: " + temp.Occured.ToString() + "||" + lastEvent.ToString());
                            log4.Debug("UserComb: " + temp.Username + temp.IpAddress + temp.Domain + "||" + lastUsernameCombination);
                            continue;
                        }

                        bool isFound = false;
                        for (int i = 0; i < hackEntries.Count; i++)
                        {
                            HackEntry existing = hackEntries[i];

                            // Entries are grouped by IP, username and domain. Port and logon type
                            // are ignored, so the first event seen supplies them.
                            if (existing.IpAddress == temp.IpAddress && existing.Username == temp.Username && existing.Domain == temp.Domain)
                            {
                                // An event older than the interval resets the entry's count to 1
                                // instead of adding to it.
                                if ((DateTime.Now - temp.Occured).TotalMinutes < this.interval)
                                {
                                    hackEntries[i].Count = hackEntries[i].Count + 1;
                                }
                                else
                                {
                                    hackEntries[i].Count = 1;
                                }

                                isFound = true;

                                break;
                            }
                        }

                        // Counts every kept event, whether it started a new entry or was merged
                        // into an existing one.
                        globalHackCount++;
                        log4.Debug("globalHackCOunt: " + globalHackCount.ToString());
                        log4.Debug("isFound:" + isFound.ToString());
                        if (!isFound)
                        {
                            hackEntries.Add(temp);
                        }

                        lastEvent = temp.Occured;
                        lastUsernameCombination = temp.Username + temp.IpAddress + temp.Domain;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Hack Alert, error saving event to DB", e);
            }
        }
        
        private QuaneVex.DataTypes.Agents.Result initAuditSettings(bool forceAudit, Result result)
        {
            try
            {
                PolicyInfo policyInfo = new PolicyInfo();

                string[,] policies = null;

                // On client systems, or when forced, the policy is read first without changes.
                if ((!OsInformation.Instance.IsServer && OsInformation.Instance.IsClient) | forceAudit)
                {
                    policyInfo.CheckAuditPolicy(false, false, ref policies);
                }

                policyInfo.CheckAuditPolicy(true, false, ref policies);

                int count = policies.GetLength(0);

                bool hasAudit = false;
                for(int i = 0; i < count; i++)
                {
                    // hasAudit becomes true when logon or account logon does not audit failures.
                    // That case adds the "noAudit" value.
                    if(policies[i, 0] == "Logon" || policies[i, 0] == "Account Logon")
                    {
                        if (policies[i, 1] != "Success/Failure" && policies[i, 1] != "Failure")
                        {
                            hasAudit = true;
                        }
                    }
                }

                if (hasAudit)
                {
                    result.addValue("noAudit", new ResultValue(ResultState.OkState));
                }
            }
            catch(Exception e)
            {
                log4.Debug("HackAlert, secedit set audit events failed", e);
            }

            return result;
        }

        private string WriteResourceToFile()
        {
            string resource = string.Empty;
            try
            {
                resource = System.IO.Path.GetTempFileName();

                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("GptTmpl.inf"))
                {
                    using (FileStream fs = new FileStream(resource, FileMode.CreateNew))
                    {
                        // Copies the resource byte by byte for the length of the stream.
                        for (int i = 0; i < s.Length; i++)
                            fs.WriteByte((byte)s.ReadByte());
                        fs.Close();
                    }
                }
            }
            catch(Exception)
            {
            }
            return resource;
        }

        private void deleteTempFileFromRessource(string fileName)
        {
            try
            {
                File.Delete(fileName);
                // The file is deleted a second time after a short pause if it still exists after
                // the first delete.
                Thread.Sleep(500);
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
