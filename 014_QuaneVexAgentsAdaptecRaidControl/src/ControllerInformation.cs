/*
 * Holds a snapshot of one RAID controller: its logical and physical device lists, plus
 * temperature, battery, ZMM and identity strings. Every value is a plain get/set property with no
 * validation or shared state.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.AdaptecRaidControllerAgent
{
    public class ControllerInformation
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add devices directly. A setter
        /// replaces the whole list reference and will accept null.
        /// </summary>
        private List<LogicalDevice> logDevices = new List<LogicalDevice>();
        private List<PhysicalDevice> phyDevices = new List<PhysicalDevice>();
        /// <summary>
        /// Temperature and battery capacity default to -1, so an unset value can be told apart from
        /// a reading of 0.
        /// </summary>
        private int temperature = -1;
        private string batteryStatus = String.Empty;
        private int batteryCapacity = -1;
        private string zmmStatus = String.Empty;
        /// <summary>
        /// Model, serial and controller status start null, unlike the battery and ZMM strings,
        /// which start empty.
        /// </summary>
        private string model;
        private string serial;
        private string controllerStatus;

        public List<LogicalDevice> LogDevices
        {
            get { return logDevices; }
            set { logDevices = value; }
        }

        public List<PhysicalDevice> PhyDevices
        {
            get { return phyDevices; }
            set { phyDevices = value; }
        }

        public int Temperature
        {
            get { return temperature; }
            set { temperature = value; }
        }

        public string BatteryStatus
        {
            get { return batteryStatus; }
            set { batteryStatus = value; }
        }

        public int BatteryCapacity
        {
            get { return batteryCapacity; }
            set { batteryCapacity = value; }
        }

        public string ZmmStatus
        {
            get { return zmmStatus; }
            set { zmmStatus = value; }
        }

        public string Model
        {
            get { return model; }
            set { model = value; }
        }

        public string Serial
        {
            get { return serial; }
            set { serial = value; }
        }

        public string ControllerStatus
        {
            get { return controllerStatus; }
            set { controllerStatus = value; }
        }
    }
}
