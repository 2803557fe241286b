/*
 * Holds what is known about one drive array as plain text fields, plus the logical and physical
 * drives that belong to it. Both drive lists start empty, so callers can add to them straight
 * away.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.HPAcuCliCheckAgent
{
    public class ArrayInformation
    {
        /// <summary>
        /// The getters return these list objects themselves, so adding to LogDrives or PhyDrives
        /// changes this array. A setter replaces the whole list and may leave it null.
        /// </summary>
        private List<LogicaDriveInformation> logDrives = new List<LogicaDriveInformation>();
        private List<PhysicalDriveInformation> phyDrives = new List<PhysicalDriveInformation>();
        private string interfaceType;
        private string arrayState;
        private string multiDomainState;
        private string name;

        public string InterfaceType
        {
            get { return interfaceType; }
            set { interfaceType = value; }
        }

        public string ArrayState
        {
            get { return arrayState; }
            set { arrayState = value; }
        }

        public string MultiDomainState
        {
            get { return multiDomainState; }
            set { multiDomainState = value; }
        }

        public List<LogicaDriveInformation> LogDrives
        {
            get { return logDrives; }
            set { logDrives = value; }
        }

        public List<PhysicalDriveInformation> PhyDrives
        {
            get { return phyDrives; }
            set { phyDrives = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }
}
