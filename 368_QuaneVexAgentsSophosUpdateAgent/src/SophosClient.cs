/*
 * Holds the state of one Sophos client as a plain data object with get/set properties over private
 * fields: name, operating system, engine and pattern versions, expiry flag and time, last contact,
 * last scan time and group number. The properties only read and write their fields, with no checks
 * or conversions.
 */
using System;

namespace QuaneVex.Agents.SophosUpdateAgent
{
    class SophosClient
    {
        /// <summary>
        /// Both times start at DateTime.MinValue, so a client whose contact or scan time was never
        /// assigned reads as the earliest possible date rather than an empty value.
        /// </summary>
        DateTime lastContact = DateTime.MinValue;
        DateTime lastScanTime = DateTime.MinValue;
        /// <summary>
        /// Starts at -1 until a group number is assigned.
        /// </summary>
        int groupID = -1;
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
        public string OperatingSystem
        {
            get
            {
                return operatingSystem;
            }
            set
            {
                operatingSystem = value;
            }
        }
        public string EngineVersion
        {
            get
            {
                return engineVersion;
            }
            set
            {
                engineVersion = value;
            }
        }
        public string PatternVersion
        {
            get
            {
                return patternVersion;
            }
            set
            {
                patternVersion = value;
            }
        }
        public bool Expired
        {
            get
            {
                return expired;
            }
            set
            {
                expired = value;
            }
        }
        public DateTime ExpiryTime
        {
            get
            {
                return expiryTime;
            }
            set
            {
                expiryTime = value;
            }
        }
        public DateTime LastContact
        {
            get
            {
                return lastContact;
            }
            set
            {
                lastContact = value;
            }
        }
        public DateTime LastScanTime
        {
            get
            {
                return lastScanTime;
            }
            set
            {
                lastScanTime = value;
            }
        }
        public int GroupID
        {
            get
            {
                return groupID;
            }
            set
            {
                groupID = value;
            }
        }
        /// <summary>
        /// These fields have no initializer: the strings start as null, expired as false and
        /// expiryTime as DateTime.MinValue, the default of DateTime.
        /// </summary>
        private string name;
        private string operatingSystem;
        private string engineVersion;
        private string patternVersion;
        private bool expired;
        private DateTime expiryTime;


    }
}
