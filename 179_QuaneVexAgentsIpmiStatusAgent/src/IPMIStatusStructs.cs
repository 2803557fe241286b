/*
 * Plain data holders for IPMI query results: health data with a chassis status and a
 * string-to-string status map, event log entries, a list of sensors, and single sensor readings.
 * The types hold no logic beyond property access. Each property is a direct read and write of its
 * backing field. Collections and nested objects are created empty or default at construction, so a
 * fresh instance can be filled in without null checks first.
 */
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.IpmiStatusAgent
{
    /// <summary>
    /// Container for one health query; ChassisStatus and StatusInformation start as new empty
    /// objects, but their setters accept null, so a caller that replaces them with null makes later
    /// reads null too.
    /// </summary>
    internal class IPMIHealthData
    {
        private ChassisStatus chassisStatus = new ChassisStatus();
        private Dictionary<string, string> statusInformation = new Dictionary<string, string>();
        /// <summary>
        /// Both strings use default, which for string is null, unlike IPMISelEntry whose strings
        /// start as string.Empty; readers of BmcManufacturer or IRMCVersion must expect null when
        /// nothing was set.
        /// </summary>
        private string bmcManufacturer = default;
        private string iRMCVersion = default;

        public string BmcManufacturer
        {
            get
            {
                return bmcManufacturer;
            }

            set
            {
                bmcManufacturer = value;
            }
        }

        public string IRMCVersion
        {
            get
            {
                return iRMCVersion;
            }

            set
            {
                iRMCVersion = value;
            }
        }

        public ChassisStatus ChassisStatus
        {
            get
            {
                return chassisStatus;
            }

            set
            {
                chassisStatus = value;
            }
        }

        public Dictionary<string, string> StatusInformation
        {
            get
            {
                return statusInformation;
            }

            set
            {
                statusInformation = value;
            }
        }
    }

    public class ChassisStatus
    {
        /// <summary>
        /// DetailedStatus starts as an empty dictionary, while Status stays null until assigned.
        /// </summary>
        private Dictionary<string, string> detailedStatus = new Dictionary<string, string>();
        private string status = default;

        public string Status
        {
            get
            {
                return status;
            }

            set
            {
                status = value;
            }
        }

        public Dictionary<string, string> DetailedStatus
        {
            get
            {
                return detailedStatus;
            }

            set
            {
                detailedStatus = value;
            }
        }
    }

    /// <summary>
    /// Every string field starts as string.Empty and RecDate as DateTime.MinValue, so an entry with
    /// no values filled in still reads as empty text, never null.
    /// </summary>
    public class IPMISelEntry
    {
        private DateTime recDate = DateTime.MinValue;
        private string severity = string.Empty;
        private string type = string.Empty;
        private string sensor = string.Empty;
        private string source = string.Empty;
        private string detail = string.Empty;

        public DateTime RecDate
        {
            get
            {
                return recDate;
            }

            set
            {
                recDate = value;
            }
        }

        public string Severity
        {
            get
            {
                return severity;
            }

            set
            {
                severity = value;
            }
        }

        public string Type
        {
            get
            {
                return type;
            }

            set
            {
                type = value;
            }
        }

        public string Sensor
        {
            get
            {
                return sensor;
            }

            set
            {
                sensor = value;
            }
        }

        public string Source
        {
            get
            {
                return source;
            }

            set
            {
                source = value;
            }
        }

        public string Detail
        {
            get
            {
                return detail;
            }

            set
            {
                detail = value;
            }
        }
    }

    public class IPMISensorHealth
    {
        /// <summary>
        /// The list starts empty, so a health object with no sensors added reports Count 0 rather
        /// than null.
        /// </summary>
        List<IPMISensor> ipmiSensors = new List<IPMISensor>();

        public List<IPMISensor> IpmiSensors
        {
            get
            {
                return ipmiSensors;
            }

            set
            {
                ipmiSensors = value;
            }
        }
    }

    public class IPMISensor
    {
        /// <summary>
        /// Never initialize the MeasurementData. To do so you need to call the constructor.
        /// </summary>
        public IPMISensor()
        {
            // Any sensor built through this constructor reports the pair (-1,
            // MeasurementUnit.Undefined) until a real measurement is assigned.
            MeasurementData = new KeyValuePair<double, MeasurementUnit>(-1, MeasurementUnit.Undefined);
        }

        /// <summary>
        /// These strings have no initializer and stay null until set; DetailedStatus is a default
        /// KeyValuePair, so its Key and Value are both null.
        /// </summary>
        string internalId;
        string internalNumber;
        string type;
        string sensorName;
        string sensorValue;

        KeyValuePair<string, string> detailedStatus;
        KeyValuePair<double, MeasurementUnit> measurementData;

        public string InternalId { get => internalId; set => internalId = value; }
        public string InternalNumber { get => internalNumber; set => internalNumber = value; }
        public string Type { get => type; set => type = value; }
        public string SensorName { get => sensorName; set => sensorName = value; }
        public string SensorValue { get => sensorValue; set => sensorValue = value; }
        public KeyValuePair<string, string> DetailedStatus { get => detailedStatus; set => detailedStatus = value; }
        /// <summary>
        /// KeyValuePair is an immutable struct, so changing the value or the unit means assigning a
        /// whole new pair here.
        /// </summary>
        public KeyValuePair<double, MeasurementUnit> MeasurementData { get => measurementData; set => measurementData = value; }
    }
}
