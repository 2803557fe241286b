using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.HPRouterHealthAgent
{
    /// <summary>
    /// Memory figures for one pool; every field starts at -1 until it is filled in.
    /// </summary>
    public class HPMemoryData
    {
        /// <summary>
        /// -1 marks a value that has not been read yet, since a real free amount is never negative.
        /// </summary>
        private double memoryFree = -1;
        /// <summary>
        /// the current free memory amount on that system within the pool in bytes
        /// </summary>
        public double MemoryFree
        {
            get
            {
                return memoryFree;
            }
            set
            {
                memoryFree = value;
            }
        }

        private double memoryTotal = -1;
        /// <summary>
        /// Returns the total amount of memory available on the system within the pool in bytes
        /// </summary>
        public double MemoryTotal
        {
            get
            {
                return memoryTotal;
            }
            set
            {
                memoryTotal = value;
            }
        }

        /// <summary>
        /// -1 marks a percentage that has not been read yet.
        /// </summary>
        private double memoryPercent = -1;
        /// <summary>
        /// usage of memory with measured with percent
        /// </summary>
        public double MemoryPercent
        {
            get
            {
                return memoryPercent;
            }
            set
            {
                memoryPercent = value;
            }
        }


        /// <summary>
        /// Derived on every read from MemoryFree and MemoryTotal and independent of MemoryPercent;
        /// both must be set before this is read.
        /// </summary>
        public double MemoryUsagePerc
        {
            get
            {
                // Free memory as a percentage of total; the result is then turned into used
                // percent by subtracting it from 100. Example: 256 free of 1024 total gives 25, so
                // usage is 75.0. If either value is still -1 or total is zero the result is
                // meaningless: a zero total yields infinity or NaN rather than an exception,
                // because this is double division.
                var usage = (double)(memoryFree / memoryTotal * 100);
                // Rounded to one decimal place, so 33.333 becomes 33.3.
                usage = Math.Round(100 - usage, 1);
                return usage;
            }
        }
    }

    /// <summary>
    /// Collected health data for one chassis. Fans are keyed by an int so a fan can be looked up
    /// and updated in place, while the other sensor kinds are kept in plain lists that allow
    /// duplicates.
    /// </summary>
    public class HPEntityData
    {
        /// <summary>
        /// Holds the list of the HP power supply status.
        /// </summary>
        public List<HPPowerSupply> powersupplies = new List<HPPowerSupply>();

        /// <summary>
        /// Holds the list of the HP fan status.
        /// </summary>
        public Dictionary<int, HPFan> fans = new Dictionary<int, HPFan>();

        /// <summary>
        /// Holds the list of the HP temperature status.
        /// </summary>
        public List<HPTemp> temps = new List<HPTemp>();

        /// <summary>
        /// Holds the information about the major pieces of hardware on this HP/3COM chassis
        /// chassis.
        /// </summary>
        public List<HPChassisSensor> chassisSensors = new List<HPChassisSensor>();


        /// <summary>
        /// Holds the firmware version of the chassis.
        /// </summary>
        public string firmwareVersion = string.Empty;

        /// <summary>
        /// Holds the firmware software version of the chassis.
        /// </summary>
        public string softwareVersion = string.Empty;

        /// <summary>
        /// Holds the serial number of the chassis
        /// </summary>
        public string serial = string.Empty;

    }

    /// <summary>
    /// Health of one power supply; Index stays -1 until it is assigned.
    /// </summary>
    public class HPPowerSupply
    {
        private int index = -1;

        /// <summary>
        /// Holds the index of a particular power supply.  This index should not be confused with the description associated with the power supply.
        /// </summary>
        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }


        private int failureCnt;
        /// <summary>
        /// Holds the number of failures for a particular power supply.
        /// </summary>
        public int FailureCnt
        {
            get { return failureCnt; }
            set { failureCnt = value; }
        }

        /// <summary>
        /// Holds the value of the indicator LED for the power supply.
        /// </summary>
        object state = HPPSState.psMax;
        /// <summary>
        /// Returns the state of the power supply indicator LED for a particular power supply.
        /// </summary>
        public object State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }


        private string name = string.Empty;

        /// <summary>
        /// The name of the sensor that we queried
        /// </summary>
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
    }

    /// <summary>
    /// Health of one fan; Index stays -1 until it is assigned.
    /// </summary>
    public class HPFan
    {
        private int index = -1;
        /// <summary>
        /// Holds the index of a particular fan.  This index does not match the description for a particular fan.
        /// </summary>
        public int Index
        {
            get { return index; }
            set { index = value; }
        }


        private int failureCnt;
        /// <summary>
        /// Holds the number of failed queries for a particular fan.
        /// </summary> 
        public int FailureCnt
        {
            get { return failureCnt; }
            set { failureCnt = value; }
        }


        private HPFanType type;
        /// <summary>
        /// Holds whether the fan is speed controllable or not.
        /// </summary>
        public HPFanType Type
        {
            get { return type; }
            set { type = value; }
        }


        /// <summary>
        /// State of the fan.
        /// </summary>
        object state = HPFanState.maxstate;

        /// <summary>
        /// Returns the value of the fan indicator LED for a particular fan.
        /// </summary>
        public object State
        {
            get 
            {
                return state;
            }
            set
            {
                state = value;
            }
        }


        private string name = string.Empty;

        /// <summary>
        /// The name of the sensor that we queried
        /// </summary>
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
    }


    /// <summary>
    /// Health of one chassis sensor; State begins as SensorState.unknown until a value is stored.
    /// </summary>
    public class HPChassisSensor
    {
        private string name = String.Empty;
        /// <summary>
        /// The name of the sensor that we queried.
        /// </summary>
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


        /// <summary>
        /// Typed as object like the other State fields, so the stored value need not be a
        /// SensorState.
        /// </summary>
        private object state = SensorState.unknown;
        /// <summary>
        /// The state of that sensor we queried.
        /// </summary>
        public object State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }


        private int failureCnt;
        /// <summary>
        /// Holds the number of failures for a particular Chassis Sensor.
        /// </summary>
        public int FailureCnt
        {
            get { return failureCnt; }
            set { failureCnt = value; }
        }
    }
}
