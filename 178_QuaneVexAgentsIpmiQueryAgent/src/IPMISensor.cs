/*
 * Holds one sensor parsed from a line of ipmiutil sensor output: identifiers, type, name, a status
 * pair, the raw reading text and a numeric reading with its unit. IpmiQueryFuncs creates these
 * while parsing and keys them by number and name. It then reads Type, DetailedStatus and
 * MeasurementData to judge each sensor's state, format its reading and substitute values into
 * expressions.
 */
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.IpmiQueryAgent
{
    /// <summary>
    /// IPMI Sensor class
    /// </summary>
    public class IPMISensor
    {
        /// <summary>
        /// Constructor with default initialized values
        /// </summary>
        public IPMISensor()
        {
            //default init
            SensorValue = String.Empty;
            // The -1 stays when no unit text is parsed. Formatting then yields an empty string,
            // and expression substitution uses the status text instead of the number.
            MeasurementData = new KeyValuePair<double, MeasurementUnit>(-1, MeasurementUnit.RotationalVelocity);
        }


        private string internalId;
        public string InternalId
        {
            get { return internalId; }
            set { internalId = value; }
        }

        private string internalNumber;
        public string InternalNumber
        {
            get { return internalNumber; }
            set { internalNumber = value; }
        }

        private string type;
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        private string sensorName;
        public string SensorName
        {
            get { return sensorName; }
            set { sensorName = value; }
        }

        /// <summary>
        /// Key is the associated entity name or "NoName"; Value is the status text, or "NoStatus"
        /// when an entity name is present but the status side is empty.
        /// </summary>
        private KeyValuePair<string, string> detailedStatus;
        public KeyValuePair<string, string> DetailedStatus
        {
            get { return detailedStatus; }
            set { detailedStatus = value; }
        }

        private string sensorValue;
        public string SensorValue
        {
            get { return sensorValue; }
            set { sensorValue = value; }
        }

        /// <summary>
        /// Key is the parsed number and Value its unit; a Key of -1 means no reading was parsed.
        /// </summary>
        private KeyValuePair<double, MeasurementUnit> measurementData;
        public KeyValuePair<double, MeasurementUnit> MeasurementData
        {
            get { return measurementData; }
            set { measurementData = value; }
        }
                      
    }
}
