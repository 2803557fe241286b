using System;
using HackAlertAgent;

namespace HackAlertAgent
{
    public enum LogonType
    {
        SystemOnly = 0,
        Unknown = 1,
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        Unlock = 7,
        NetworkClearText = 8,
        NewCredentials = 9,
        RemoteInteractive = 10,
        CachedInteractive = 11,
    }
}

namespace QuaneVex.Agents.HackAlertAgent
{
    /// <summary>
    /// One source of failed logons: a user, domain and IP combination with the number of events
    /// merged into it.
    /// </summary>
    public class HackEntry: IComparable<HackEntry>
    {
        private DateTime occured = DateTime.MinValue;
        private string ipAddress = String.Empty;
        private string username = String.Empty;
        private int port = -1;
        private string group = String.Empty;
        private LogonType logonType;
        private string domain = String.Empty;
        /// <summary>
        /// Count starts at 1 because an entry is created from its first event.
        /// </summary>
        private int count = 1;
        /// <summary>
        /// isLocal stays true only while IpAddress has never been assigned.
        /// </summary>
        private bool isLocal = true;
        private string process = String.Empty;
        private string workstation = String.Empty;
        

        public string IpAddress
        {
            get
            {
                return ipAddress;
            }
            set
            {
                // Any assignment marks the entry as not local, even an empty value or "-". Local
                // entries are then the ones whose event had no IP field at all.
                isLocal = false;
                ipAddress = value;
            }
        }

        public string Username
        {
            get
            {
                return username;
            }
            set
            {
                username = value;
            }
        }

        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
            }
        }

        public string Group
        {
            get
            {
                return group;
            }
            set
            {
                group = value;
            }
        }

        public LogonType LogonType
        {
            get
            {
                return logonType;
            }
            set
            {
                logonType = value;
            }
        }

        public string Domain
        {
            get
            {
                return domain;
            }
            set
            {
                domain = value;
            }
        }

        public int Count
        {
            get
            {
                return count;
            }
            set
            {
                count = value;
            }
        }

        public bool IsLocal
        {
            get
            {
                return isLocal;
            }
        }

        public string Process
        {
            get
            {
                return process;
            }
            set
            {
                process = value;
            }
        }

        public string Workstation
        {
            get
            {
                return workstation;
            }
            set
            {
                workstation = value;
            }
        }

        public DateTime Occured
        {
            get
            {
                return occured;
            }
            set
            {
                occured = value;
            }
        }

        /// <summary>
        /// Orders by ascending Count. The report sorts with its own descending comparison and does
        /// not use this method.
        /// </summary>
        public int CompareTo(HackEntry obj)
        {
            return count.CompareTo(obj.count);
        }
    }
}
