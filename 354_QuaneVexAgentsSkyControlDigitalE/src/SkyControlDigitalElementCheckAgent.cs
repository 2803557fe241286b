/*
 * Checks one named digital element on a networked device over SNMP and reports whether its reading
 * and status count as bad. The action method reads the target address, the element name and an
 * optional bad value from the parameters, confirms that the device answers, then lets
 * getDigitalState walk the device table and build an ElementResult whose error flag picks a failed
 * or a success event. getList fetches every element name from the same table and returns them as a
 * JSON array. The mValues field is rebuilt on each action call and filled by getDigitalState, so
 * it must exist before that method runs.
 */
namespace QuaneVex.Agents.SkyControlDigitalElementCheckAgent
{
    #region Imports

    using System;
    using System.Collections.Generic;
    using System.Text;

    using QuaneVex.Agent.Common.SnmpWrapper;
    using QuaneVex.Agent.Generics;
    using QuaneVex.DataTypes.Agents;
    using QuaneVex.DataTypes.Enums;
    using QuaneVex.DataTypes.Events;
    using QuaneVex.Agent;

    using log4net;

    using System.Net;

    using Lextm.SharpSnmpLib;

    #endregion

    /// <summary>
    /// Numeric codes read from the type column of the device table; a code with no member here,
    /// such as 12, becomes UNKNOWN in getDigitalState.
    /// </summary>
    public enum ElementType
    {
        NO_SENSOR = 0, 
        TEMPERATURE = 1, 
        HUMIDITY = 2, 
        AIRFLOW = 3, 
        ANALOG_VOLTAGE = 4, 
        MOTION = 5, 
        MAGNET = 6, 
        BUTTON = 7, 
        SMOKE = 8, 
        SHOCK = 9, 
        WATER = 10, 
        WEBCAM = 11, 
        POWER = 14, 
        GAS = 15, 
        LIQUID_LEVEL = 16, 
        PRESSURE = 17, 
        ANALOG_VOLTAGE_ONE = 18, 
        CURRENT = 19, 
        ANOLOG_VOLTAGE_TWO = 20, 
        TARIF = 21, 
        ELECTRON_RELAY = 64, 
        INDUCT_RELEAY = 65, 
        SIGNAL = 66, 
        MAIL = 80, 
        SNMPTRAP = 81, 
        READER = 128, 
        UNKNOWN = -1
    }

    /// <summary>
    /// Numeric codes read from the state column; under the default rule ALARM, NOT_CONNECTED and
    /// UNKNOWN make the check fail.
    /// </summary>
    public enum ElementStatus
    {
        NORMAL = 1, 
        LOW = 2, 
        WARNING = 3, 
        ALARM = 4, 
        ON = 5, 
        OFF = 6, 
        NOT_CONNECTED = 7, 
        PULSE = 8, 
        UNKNOWN = -1
    }
    /// <summary>
    /// Numeric codes read from the value column; the member's integer is also the number stored in
    /// the measurement values.
    /// </summary>
    public enum DigitalValue
    {
        OPEN = 1,
        CLOSE = 2,
        GROUNDED = 3,
        BREAK = 4,
        UNKNOWN = -1
    }

    [Agent("SkyControlDigitalElementCheckAgent", "3105BC83-DDFE-4538-B590-5D49ADB9C1D5", true, Author = "Alex Example", Version = "1.0", CreateDate = "31.07.2011", Category = "Network")]
    public class SkyControlDigitalElementCheckAgent : GenericAgent
    {

        #region Constants

        /// <summary>
        /// Root OID of the table read by both getDigitalState and getList, always queried with the
        /// community string "public".
        /// </summary>
        private const string DIGITAL_ELEMENT = ".1.3.6.1.4.1.7788.1.5";

        /// <summary>
        /// Column numbers are 1-based, so every read subtracts one to get the array index, e.g.
        /// column 4 is index 3.
        /// </summary>
        private const int DIGITAL_TYPE = 4;

        private const int DIGITAL_NAME = 5;

        private const int DIGITAL_STATE = 7;

        private const int DIGITAL_VAL = 8;

        /// <summary>
        /// Placeholders: {0} status, {1} element name, {2} element type, {3} digital value.
        /// </summary>
        private const string DIGITAL_MSG = "{1}(type:{2}) state is bad : {0} , Value: {3}";

        private const string DIGITAL_BAD_READING = "{1}(type:{2}) reading is bad {0}";

        /// <summary>
        /// Here {0} is the read value and {3} is the bad value the user chose.
        /// </summary>
        private const string DIGITAL_BAD_READING_USER = "{1}(type:{2}) reading is bad {0}, user chosen bad value is : {3}";

        #endregion

        #region Static Fields


        /// <summary>
        ///   The object for logging (log4net).
        /// </summary>
        /// 
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SkyControlDigitalElementCheckAgent));

        #endregion


        #region Fields

        /// <summary>
        ///   All mesaurement values provided by this Agent
        /// </summary>
        private MeasurementValues mValues;

        /// <summary>
        /// The name of the sensor the user has chosen
        /// </summary>
        private String sensorChosen = String.Empty;

        #endregion


        #region Public Methods and Operators

        /// <summary>
        /// Validates parameters, resolves and probes the device, then runs the element check and
        /// raises exactly one event for the outcome. Any problem before the table read is reported
        /// as the device being offline.
        /// </summary>
        public override void action()
        {
            // Both "ip" and "sensor" must be set; otherwise nothing runs and no event is raised.
            if (no_arguments())
            {
                return;
            }
            IPAddress targetIP=null;
            SNMP snmp;
            ElementResult result = new ElementResult();
            DigitalValue badValue = DigitalValue.UNKNOWN;
            try
            {
                // Placeholder result only; it is replaced by the value that getDigitalState
                // returns.
                result.message = new StringBuilder();
                result.error = false;
                // A fresh set on every run, so values from an earlier run never leak into this
                // run's event.
                mValues = new MeasurementValues(MeasurementUnit.NO_MEASUREUNIT);
                sensorChosen = Parameter["sensor"];
                // Only "open", "close" and "break" choose a user rule; any other text, "grounded"
                // included, falls back to UNKNOWN, which selects the built-in rule in
                // getDigitalState.
                if (!isParameterEmpty("badValue"))
                {
                    String badValueChosen = Parameter["badValue"];
                    switch (badValueChosen)
                    {
                        case "open":
                            badValue = DigitalValue.OPEN;
                            break;
                        case "close":
                            badValue = DigitalValue.CLOSE;
                            break;
                        case "break":
                            badValue = DigitalValue.BREAK;
                            break;
                        default:
                            badValue = DigitalValue.UNKNOWN;
                            break;
                    }
                }
                else
                {
                    badValue = DigitalValue.UNKNOWN;
                }
                snmp = new SNMP(SNMP.VERSION.V2);
                snmp.Timeout = 10000;
                // A host name that is not an IP literal is resolved through DNS, and the first
                // address returned is used; a resolution failure lands in the catch below.
                if (!IPAddress.TryParse(Parameter["ip"].ToString(), out targetIP))
                {
                    targetIP = Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
                }
                // A device that does not answer gets one second chance after a five-second pause
                // before the run is reported as failed.
                if (snmp.isDeviceOnline(targetIP) == false)
                {
                    System.Threading.Thread.Sleep(5000);
                    if (snmp.isDeviceOnline(targetIP) == false)
                    {
                        FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Sky Control Digital IP Block", e);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
                return;
            }
            try
            {
                result = getDigitalState(snmp, targetIP, sensorChosen, badValue);
            }
            catch (Exception e)
            {
                // Exceptions from getDigitalState always wrap an inner exception, so they are
                // logged here; the event carries only the outer message.
                if (e.InnerException != null)
                {
                    log4.Error("Sky Control Digital getDigitalState", e);
                }
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, e.Message));
                return;
            }
            // A bad reading still raises its event with code 0 and the collected measurement
            // values, unlike the setup failures above.
            if (result.error)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, result.message.ToString(), mValues));
            }
            else
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, result.message.ToString(), mValues));
            }
        }
        /// <summary>
        /// Outcome of one check: the error flag decides the event type and message holds one line
        /// per finding.
        /// </summary>
        private struct ElementResult
        {
            public bool error;
            public StringBuilder message;
        }
        /// <summary>
        /// Reads the whole element table and examines every row whose name equals the requested
        /// one, recording its value in mValues and appending findings to the result. With the
        /// default rule, a CLOSE or BREAK value and an ALARM, UNKNOWN or NOT_CONNECTED status each
        /// add a line; with a user rule, only a value equal to the chosen bad value counts. If no
        /// row matches, the result comes back with no error and an empty message. Any failure is
        /// logged and rethrown wrapped.
        /// </summary>
        private ElementResult getDigitalState(SNMP snmp, IPAddress targetIP, String name, DigitalValue badValue)
        {
            Variable[,] vartable = null;
            ElementResult result = new ElementResult();
            result.error = false;
            result.message = new StringBuilder();
            try
            {
                vartable = snmp.getSNMPTable(targetIP, DIGITAL_ELEMENT, "public");
                int rows = vartable.GetLength(0);

                // process all elements
                for (int row = 0; row < rows; row++)
                {
                    // get data one element
                    try
                    {
                        String currentElementName = vartable[row, DIGITAL_NAME - 1].Data.ToString();
                        if (currentElementName.Equals(name))
                        {
                            // A cell that does not parse as an integer throws here and aborts the
                            // whole check rather than skipping the row.
                            Int32 intType = int.Parse(vartable[row, DIGITAL_TYPE - 1].Data.ToString());
                            ElementType type;
                            if (Enum.IsDefined(typeof(ElementType), intType))
                            {
                                type = (ElementType)intType;
                            }
                            else
                            {
                                type = ElementType.UNKNOWN;
                            }
                            ElementStatus status;
                            DigitalValue value;
                            Int32 intStatus = int.Parse(vartable[row, DIGITAL_STATE - 1].Data.ToString());
                            if (Enum.IsDefined(typeof(ElementStatus), intStatus))
                            {
                                status = (ElementStatus)intStatus;
                            }
                            else
                            {
                                status = ElementStatus.UNKNOWN;
                            }
                            Int32 intValue = int.Parse(vartable[row, DIGITAL_VAL - 1].Data.ToString());
                            if (Enum.IsDefined(typeof(DigitalValue), intValue))
                            {
                                value = (DigitalValue)intValue;
                            }
                            else
                            {
                                value = DigitalValue.UNKNOWN;
                            }

                            // The key carries a legend of the codes; a CLOSE reading, for example,
                            // is stored as 2.0.
                            mValues.setValue(currentElementName + " Values: 1=open,2=close,3=grounded,4=break,-1=unknown", (double)(int)value);
                            if (badValue == DigitalValue.UNKNOWN)
                            {
                                if (value == DigitalValue.CLOSE || value == DigitalValue.BREAK)
                                {
                                    result.error = true;
                                    result.message.AppendLine(String.Format(DIGITAL_BAD_READING, value.ToString(), currentElementName, type.ToString()));
                                }
                                // Evaluated independently of the value check, so one row can add
                                // two lines, e.g. value BREAK with status ALARM.
                                if (status == ElementStatus.ALARM || status == ElementStatus.UNKNOWN || status == ElementStatus.NOT_CONNECTED)
                                {
                                    result.error = true;
                                    result.message.AppendLine(String.Format(DIGITAL_MSG, status.ToString(), currentElementName, type.ToString(), value.ToString()));
                                }
                            }
                            else
                            {
                                if (badValue == value)
                                {
                                    result.error = true;
                                    result.message.AppendLine(String.Format(DIGITAL_BAD_READING_USER, value.ToString(), currentElementName, type.ToString(), badValue));
                                }
                            }
                            // The error flag never resets, so once any matching row has failed,
                            // later matching rows add no OK line.
                            if (!result.error)
                            {
                                result.message.AppendLine("Digital Element(" + sensorChosen + ") OK, Value: "+value.ToString()+", Status: "+status.ToString());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Error("Sky Control digital table element " + row, e);
                        // The wrap is caught by the outer handler below and wrapped once more, so
                        // callers see the outer message.
                        throw new Exception("Could not read digital element information.", e);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Sky Control digital table ", e);
                throw new Exception("Could not read digital element information.", e);
            }
            return result;
        }
        /// <summary>
        /// Returns the name column of every table row in table order, duplicates included; any
        /// failure is logged and rethrown wrapped.
        /// </summary>
        private List<String> getDigitalNames(SNMP snmp, IPAddress targetIP)
        {
            List<string> names = new List<string>();
            Variable[,] vartable = null;
            try
            {
                vartable = snmp.getSNMPTable(targetIP, DIGITAL_ELEMENT, "public");
                int rows = vartable.GetLength(0);

                // process all elements
                for (int row = 0; row < rows; row++)
                {
                    // get name
                    try
                    {
                        String displayedName = vartable[row, DIGITAL_NAME - 1].Data.ToString();
                        names.Add(displayedName);
                    }
                    catch (Exception e)
                    {
                        log4.Error("Sky Control Digital getNames " + row, e);
                        throw new Exception("Failed to read digital element information", e);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Sky Control Digital getNames", e);
                throw new Exception("Failed to read digital element information", e);
            }
            return names;
        }

        /// <summary>
        ///   Determines whether there are no arguments guven for the agent execution.
        /// </summary>
        /// <returns>
        ///   True if there are no arguments given.
        /// </returns>
        private bool no_arguments()
        {
            // Either missing parameter stops action before any network access.
            return this.isParameterEmpty("ip") || this.isParameterEmpty("sensor");
        }

        #endregion


        #region Methods

        /// <summary>
        /// Builds the selection list for the user: the device is resolved and probed once (no
        /// retry, unlike action), then every element name is paired with its 1-based position. On
        /// any failure a failed event is raised and an empty string is returned instead of JSON.
        /// </summary>
        public override String getList(String information)
        {
            try
            {
                IPAddress targetIP = null;
                SNMP snmp;
                try
                {
                    snmp = new SNMP();
                    if (!IPAddress.TryParse(Parameter["ip"].ToString(), out targetIP))
                    {
                        targetIP = Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
                    }
                    if (snmp.isDeviceOnline(targetIP) == false)
                    {
                        FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
                        return string.Empty;
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Sky Control Digital IP Block", e);
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
                    return string.Empty;
                }
                List<String> sensorNames = getDigitalNames(snmp, targetIP);
                String json = "[";

                int count = 1;
                foreach (String element in sensorNames)
                {
                    // The label is the running position, so the third name gets "3".
                    json += keyLabelToJson(element, count.ToString());
                    json += ",";
                    count++;
                }
                // Drops the trailing comma; with no names the result is "[]", and with two names
                // it is "[a,b]" where a and b are the helper's output.
                if (json.EndsWith(","))
                {
                    json = json.Substring(0, json.Length - 1);
                }
                json += "]";
                return json;
            }
            catch (Exception e)
            {
                // Only wrapped exceptions, such as those from getDigitalNames, are logged; the
                // event always carries the outer message.
                if (e.InnerException != null)
                {
                    log4.Error("Sky Control Analog getList()", e);
                }
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, e.Message));
                return string.Empty;
            }
        }

        #endregion
    }
}
