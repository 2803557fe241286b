/*
 * Describes one RAID controller: its bus, slot, serial and status text, its cache and battery
 * status, and the arrays it carries. Each array in turn holds its own drive lists. All three lists
 * start empty, so a parser can fill them as it reads, without creating them first.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.HPAcuCliCheckAgent
{
    public class ControllerInformation
    {
        /// <summary>
        /// Arrays are kept in the order they were added. Nothing here checks for duplicate names.
        /// </summary>
        private List<ArrayInformation> arrays = new List<ArrayInformation>();
        private string bus;
        private string slot;
        private string serial;
        private string status;
        private string cacheStatus;
        private string batteryStatus;
        /// <summary>
        /// These controller-level drive lists are separate objects from the LogDrives and PhyDrives
        /// of each ArrayInformation. The shown code does not keep them in sync, so a drive may
        /// appear in either place or in both.
        /// </summary>
        private List<LogicaDriveInformation> logicalDevices = new List<LogicaDriveInformation>();
        private string name;
        private List<PhysicalDriveInformation> physicalDevices = new List<PhysicalDriveInformation>();

        /// <summary>
        /// Bus and slot are stored as raw strings rather than numbers, so no parsing or range check
        /// happens when they are set.
        /// </summary>
        public string Bus
        {
            get { return bus; }
            set { bus = value; }
        }

        public string Slot
        {
            get { return slot; }
            set { slot = value; }
        }

        public string Serial
        {
            get { return serial; }
            set { serial = value; }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        public string CacheStatus
        {
            get { return cacheStatus; }
            set { cacheStatus = value; }
        }

        public string BatteryStatus
        {
            get { return batteryStatus; }
            set { batteryStatus = value; }
        }
        
        public List<ArrayInformation> Arrays
        {
            get { return arrays; }
            set { arrays = value; }
        }

        public List<LogicaDriveInformation> LogicalDevices
        {
            get { return logicalDevices; }
            set { logicalDevices = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public List<PhysicalDriveInformation> PhysicalDevices
        {
            get { return physicalDevices; }
            set { physicalDevices = value; }
        }
    }
}
