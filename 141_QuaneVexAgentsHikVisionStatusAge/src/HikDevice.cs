using System;
using System.Collections.Generic;
using System.Xml;

namespace QuaneVex.Agents.HikVisionStatusAgent
{
    /// <summary>
    /// encapsulates the returned device information from an hik vision NVR/DVR device
    /// </summary>
    public class HikDeviceInfo
    {
        private string name = String.Empty;
        private string model = String.Empty;
        private string firmwareVersion = String.Empty;
        
        /// <summary>
        /// returns the configured name of the device
        /// </summary>
        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// returns the configured model of the device
        /// </summary>
        public String Model
        {
            get { return model; }
            set { model = value; }
        }
        /// <summary>
        /// returns the firmware version of the device
        /// </summary>
        public String FirmwareVersion
        {
            get { return firmwareVersion; }
            set { firmwareVersion = value; }
        }
        /// <summary>
        /// parses the given xml to extract some device infos
        /// </summary>
        /// <param name="xmlData">the xml data to parse</param>
        public void parseXML(string xmlData)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlData);

            // The indexers return null for a missing element, so a reply without DeviceInfo or one
            // of these children throws NullReferenceException here and leaves earlier fields
            // already assigned.
            name = doc["DeviceInfo"]["deviceName"].InnerText;
            model = doc["DeviceInfo"]["model"].InnerText;
            firmwareVersion = doc["DeviceInfo"]["firmwareVersion"].InnerText;
        }
    }
    
    /// <summary>
    /// encapsulates device status informations
    /// </summary>
    public class HikDeviceStatus
    {
        /// <summary>
        /// TimeSpan.MinValue marks "not parsed yet"; parseXML replaces it with the reported uptime.
        /// </summary>
        TimeSpan upTimeDate = TimeSpan.MinValue;
        private double cpuUsage;

        /// <summary>
        /// returns the current CPU usage in percent
        /// </summary>
        public double CpuUsage
        {
            get { return cpuUsage; }
            set { cpuUsage = value; }
        }
        /// <summary>
        /// gets the uptime (since the device was booted/restarted) in total days/hours/minutes/seconds
        /// </summary>
        public TimeSpan UpTimeDate
        {
            get { return upTimeDate; }
            set { upTimeDate = value; }
        }

        /// <summary>
        /// parses the given xmlData to get some status informations
        /// </summary>
        /// <param name="xmlData"></param>
        public void parseXML(string xmlData)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlData);
            
            // deviceUpTime is read as whole seconds; 90061 becomes 1 day, 1 hour, 1 minute, 1
            // second.
            long uptimeSeconds = long.Parse(doc["DeviceStatus"]["deviceUpTime"].InnerText);
            
            // Create a TimeSpan object for the total amount of seconds returned from the XML.
            this.UpTimeDate = TimeSpan.FromSeconds(uptimeSeconds);

            // parse the cpu usage(s) from all existing cpus, calculate an average
            double total = 0.0D;
            int i = 0;
            // Every child of CPUList counts as one processor, so each child must carry a
            // cpuUtilization element or the loop throws.
            foreach (XmlNode node in doc["DeviceStatus"]["CPUList"].ChildNodes)
            {
                // double.Parse uses the current culture, so the decimal separator in the reply
                // must match the agent's culture settings.
                total += double.Parse(node["cpuUtilization"].InnerText);
                i++;
            }

            // With an empty CPUList the division is skipped and the usage stays 0.0 instead of
            // becoming NaN.
            if (i != 0)
            {
                // Average rounded to one decimal, e.g. loads 12, 15 and 20 give 47 / 3 =
                // 15.666..., stored as 15.7.
                total = Math.Round(total / (double)i, 1);
            }

            cpuUsage = total;

        }
    }

    /// <summary>
    /// encapsulates device storage informations
    /// </summary>
    public class HikStorage
    {
        /// <summary>
        /// Keyed by the disk id from the reply; parseSMARTXML looks disks up by this same key.
        /// </summary>
        Dictionary<int, HikStorageItem> storages = new Dictionary<int, HikStorageItem>();

        /// <summary>
        /// gets the Storage entries of the device
        /// </summary>
        public Dictionary<int, HikStorageItem> Storages
        {
            get { return storages; }
            set { storages = value; }
        }

        /// <summary>
        /// parses the given xml to get device storage information
        /// </summary>
        /// <param name="xmlData">the xml data as string</param>
        public void parseXML(string xmlData)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlData);

            // A reply without hddList leaves the dictionary unchanged; a missing storage root
            // still throws here.
            if (doc["storage"]["hddList"] != null)
            {
                foreach (XmlNode node in doc["storage"]["hddList"])
                {
                    HikStorageItem sitem = new HikStorageItem();
                    sitem.Id = int.Parse(node["id"].InnerText);
                    sitem.Name = node["hddName"].InnerText;
                    sitem.Status = node["status"].InnerText;
                    // int.Parse throws on values above Int32.MaxValue, so very large free space or
                    // capacity numbers fail the whole parse.
                    sitem.FreeSpace = int.Parse(node["freeSpace"].InnerText);
                    sitem.SpaceCapacity = int.Parse(node["capacity"].InnerText);

                    // A duplicate id keeps the first entry and drops later ones, and repeated
                    // calls only add new ids, so data from an earlier call is never refreshed.
                    if (!this.Storages.ContainsKey(sitem.Id))
                    {
                        this.Storages.Add(sitem.Id, sitem);
                    }
                }
            }
        }

        /// <summary>
        /// parses the given xml to get information about SMART (status check)
        /// </summary>
        /// <param name="id">the id of the storage to assign the SMART result to</param>
        /// <param name="smartXMLData">the xml data with SMART information</param>
        public void parseSMARTXML(int id, string smartXMLData)
        {
            // parseXML must have run first: an id not in storages makes the indexer throw
            // KeyNotFoundException.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(smartXMLData);

            storages[id].SmartRes.StatusAll = doc["SmartTestStatus"]["allEvaluaingStatus"].InnerText;

            // Entries are appended, so parsing the same disk twice lists each attribute twice.
            foreach (XmlNode node in doc["SmartTestStatus"]["TestResultList"])
            {
                HikStorageSMARTEntry entry = new HikStorageSMARTEntry();
                entry.Id = int.Parse(node["attributeID"].InnerText);
                entry.Status = node["status"].InnerText;
                storages[id].SmartRes.SmartData.Add(entry);
            }
        }
    }

    /// <summary>
    /// encapsulates an device storage item
    /// </summary>
    public class HikStorageItem
    {
        /// <summary>
        /// -1 stands for an item not yet filled from a reply.
        /// </summary>
        int id = -1;
        string name = String.Empty;
        string status = String.Empty;
        HikStorageSmartTestResult smartRes = new HikStorageSmartTestResult();
        private int space;
        private int capacity;

        /// <summary>
        /// gets the device specific unique id of the storage item
        /// </summary>
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// gets the devices specific maximum space capacity of the storage item (maximum possible storage)
        /// </summary>
        public int SpaceCapacity
        {
            get { return capacity; }
            set { capacity = value; }
        }

        /// <summary>
        /// gets the devices specific free space capacity of the storage item (currently free storage)
        /// </summary>
        public int FreeSpace
        {
            get { return space; }
            set { space = value; }
        }

        /// <summary>
        /// gets the device specific name of the storage item
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// gets the status of the storage item
        /// </summary>
        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        /// <summary>
        /// gets the SMART result of the storage item
        /// </summary>
        public HikStorageSmartTestResult SmartRes
        {
            get { return smartRes; }
            set { smartRes = value; }
        }
    }

    /// <summary>
    /// encapsulates a SMART result of storage item
    /// </summary>
    public class HikStorageSmartTestResult
    {
        List<HikStorageSMARTEntry> smartData = new List<HikStorageSMARTEntry>();
        String statusAll = string.Empty;

        /// <summary>
        /// gets the SMART result data of all existing SMART attributes
        /// </summary>
        public List<HikStorageSMARTEntry> SmartData
        {
            get { return smartData; }
            set { smartData = value; }
        }

        /// <summary>
        /// gets the overall SMART device status
        /// </summary>
        public String StatusAll
        {
            get { return statusAll; }
            set { statusAll = value; }
        }
    }

    /// <summary>
    /// encapsulates a single SMART attribute with name and result status
    /// </summary>
    public class HikStorageSMARTEntry
    {
        private int id = -1;
        private string attName = String.Empty;
        private string status = String.Empty;

        /// <summary>
        /// gets the unique id of the SMART attribute
        /// </summary>
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// gets the descriptive name of the SMART attribute
        /// </summary>
        public string AttName
        {
            get { return attName; }
            set { attName = value; }
        }

        /// <summary>
        /// gets the SMART status of the attribute (good/bad)
        /// </summary>
        public string Status
        {
            get { return status; }
            set { status = value; }
        }
    }

}
