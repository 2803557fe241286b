/*
 * Polls a networked monitoring device over SNMP and reports one overall pass or fail result for
 * its analog, digital and actuator element tables. action resolves the "ip" parameter to an
 * address and checks that the device is reachable, with one retry. It then calls the three table
 * readers in turn, using the same SNMP client and address. Each reader walks its table row by row,
 * maps raw type and state integers onto the ElementType and ElementStatus enums, and returns an
 * ElementResult with counts and a text listing of bad rows. action sums these, records the
 * failed-element count as a measurement and fires either a failed or a success event. A reader
 * that throws marks the run failed but does not stop the readers after it.
 */
using Lextm.SharpSnmpLib;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.SkyControlOverallSensorCheckAgent
{
    /// <summary>
    /// The attribute registers the class as an agent under a fixed name and GUID in the "Network"
    /// category.
    /// </summary>
    [Agent("SkyControlOverallSensorCheckAgent", "52148CEB-620F-4b34-BC4F-2A86334AE376", true, Author = "Jordan Avery", Version = "1.0", CreateDate = "31.07.2011", Category = "Network")]
    public class SkyControlOverallSensorCheckAgent : GenericAgent
    {
        /// <summary>
        /// One logger is shared by action and all three table readers, so every failure in this
        /// class is logged under this type's name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SkyControlOverallSensorCheckAgent));

        #region OID defaults
        //------------------------------------------------------------
        //---------------ANALOG-ELEMENTS------------------------------
        private const string ANALOG_ELEMENT = ".1.3.6.1.4.1.7788.1.4";//root of analog-element table

        /// <summary>
        /// Every read subtracts 1 from these column constants, so they act as one-based column
        /// positions. ANALOG_NAME = 5 reads zero-based column 4 of each row.
        /// </summary>
        private const int ANALOG_TYPE = 4; //type of element
        private const int ANALOG_NAME = 5; //name of element
        private const int ANALOG_STATE = 7; //state of element

        //limits of element
        private const int ANALOG_LOW = 10; //low border
        private const int ANALOG_WARNING = 11; //warning border

        /// <summary>
        /// Placeholders are {0} status, {1} name and {2} type, so a row yields text such as
        /// "Sensor1(type:TEMPERATURE) state is bad : ALARM".
        /// </summary>
        private const string ANALOG_MSG = "{1}(type:{2}) state is bad : {0}";

        //------------------------------------------------------------
        //--------------DIGITAL-ELEMENTS------------------------------
        private const string DIGITAL_ELEMENT = ".1.3.6.1.4.1.7788.1.5"; //root of digital-element table

        private const int DIGITAL_TYPE = 4; //type of element
        private const int DIGITAL_NAME = 5; //name of element
        private const int DIGITAL_STATE = 7; //state of element

        private const string DIGITAL_MSG = "{1}(type:{2}) state is bad : {0}";

        //-----------------------------------------------------------
        //---------------ACTUATOR------------------------------------
        private const string ACTUATOR = ".1.3.6.1.4.1.7788.1.6"; //root of actuator-element table

        private const int ACTUATOR_TYPE = 4; //type of element
        private const int ACTUATOR_NAME = 5; //name of element
        private const int ACTUATOR_STATE = 7; //state of element
        private const int ACTUATOR_WANTSTATE = 7; //wanted state of element

        /// <summary>
        /// Same layout as ANALOG_MSG, with {3} added for the wanted state.
        /// </summary>
        private const string ACTUATOR_MSG = "{1}(type:{2}) state is bad : {0}, wanted state is: {3}";
        #endregion

        /// <summary>
        /// Carries one table's outcome back to action. message is a reference, so text appended
        /// through a copy of the struct lands in the same builder.
        /// </summary>
        private struct ElementResult
        {
            public bool error;
            public StringBuilder message;
            public int elementsChecked;
            public int elementWithErrors;
        }

        /// <summary>
        /// Entry point for one check run. It does nothing and fires no event when the "ip"
        /// parameter is empty.
        /// </summary>
        public override void action()
        {
            if (!no_arguments())
            {
                IPAddress targetIp = null;
                SNMP snmp;
                MeasurementValues val;
                ElementResult result;
                Boolean ignoreNotConnected = false;
                try
                {
                    result = new ElementResult();
                    result.message = new StringBuilder();
                    result.error = false;
                    result.elementWithErrors = 0;
                    result.elementsChecked = 0;

                    // Collects the numeric measurement attached to the final event, whether that
                    // event reports success or failure.
                    val = new MeasurementValues(MeasurementUnit.number);
                    snmp = new SNMP(SnmpVersion.DEFAULT);
                    // Ten-second timeout for the SNMP client used by the online checks and all
                    // three table reads.
                    snmp.Timeout = 10000; //10 seconds
                    // A literal IP address is used as is. Otherwise the value is resolved through
                    // DNS and the first returned address is used. An empty address list or a DNS
                    // error throws into the catch below.
                    if (!IPAddress.TryParse(Parameter["ip"].ToString(), out targetIp))
                        targetIp = Dns.GetHostEntry(Parameter["ip"]).AddressList[0]; //get ip from dns

                    //check if device is online
                    if (!snmp.isDeviceOnline(targetIp))
                    {
                        //retry
                        System.Threading.Thread.Sleep(5000);
                        // Second and last attempt, made five seconds after the first failed. The
                        // run stops here with a failed event if the device still does not answer.
                        if (!snmp.isDeviceOnline(targetIp))
                        {
                            FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
                            return;
                        }
                    }

                    //ignore elements, who are not connected
                    if (!isParameterEmpty("ignoreNotConnected"))
                    {
                        // TryParse leaves ignoreNotConnected false when the text is not "true" or
                        // "false", so bad input keeps not-connected analog elements counted as
                        // errors.
                        Boolean.TryParse(Parameter["ignoreNotConnected"], out ignoreNotConnected);
                    }
                }
                catch (Exception ex)
                {
                    // Any setup failure, including address parsing or DNS lookup, is reported as
                    // the same "Device seems to be offline." failure.
                    log4.Error("Sky Control Overall IP Block", ex);
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
                    return;
                }

                //---------------------------------------------------------------------------------------------
                //---------------ANALOG---------------------------------------------------------------
                try
                {
                    // Only the analog reader takes ignoreNotConnected. The digital and actuator
                    // readers always treat NOT_CONNECTED or mismatched states by their own rules.
                    ElementResult tempResult = getAnalogState(snmp, targetIp, ignoreNotConnected);
                    result.elementWithErrors += tempResult.elementWithErrors;
                    result.elementsChecked += tempResult.elementsChecked;
                    if (tempResult.error)
                    {
                        result.message.AppendLine("Analog Elements failed");
                        result.message.Append(tempResult.message);
                    }
                }
                catch (Exception ex)
                {
                    // A thrown reader leaves tempResult unassigned, so that table adds nothing to
                    // the counts. The run is still marked failed, and the later tables are still
                    // read.
                    result.error = true;
                    // Exceptions leaving the table readers are always wrapped with an inner
                    // exception, so they reach this log. The message appended is the reader's
                    // generic "Could not read ..." text.
                    if (ex.InnerException != null)
                        log4.Error("Sky Control analog", ex);
                    result.message.AppendLine(ex.Message);
                }

                //---------------------------------------------------------------------------------------------
                //---------------DIGITAL---------------------------------------------------------------
                try
                {
                    ElementResult tempResult = getDigitalState(snmp, targetIp);
                    result.elementWithErrors += tempResult.elementWithErrors;
                    result.elementsChecked += tempResult.elementsChecked;
                    if (tempResult.error)
                    {
                        result.message.AppendLine("Digital Elements failed");
                        result.message.Append(tempResult.message);
                    }
                }
                catch (Exception ex)
                {
                    result.error = true;
                    if (ex.InnerException != null)
                        log4.Error("Sky Control digital", ex);
                    result.message.AppendLine(ex.Message);
                }

                //---------------------------------------------------------------------------------------------
                //---------------ACTUATOR---------------------------------------------------------------
                try
                {
                    // Actuator rows are judged by comparing the read state with the wanted state,
                    // not by a list of bad states.
                    ElementResult tempResult = getActuatorState(snmp, targetIp);
                    result.elementWithErrors += tempResult.elementWithErrors;
                    result.elementsChecked += tempResult.elementsChecked;
                    if (tempResult.error)
                    {
                        result.message.AppendLine("Actuator Elements failed");
                        result.message.Append(tempResult.message);
                    }
                }
                catch (Exception ex)
                {
                    result.error = true;
                    if (ex.InnerException != null)
                        log4.Error("Sky Control digital", ex);
                    result.message.AppendLine(ex.Message);
                }

                //check errors
                val.setValue("Failed elements", result.elementWithErrors);
                // Any bad row in any table fails the run, even when every table was read without
                // an exception.
                if (result.elementWithErrors > 0)
                    result.error = true;

                // OUT
                if (result.error)
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, result.message.ToString(), val));
                else
                    FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, "Overall Status OK: all elements have a positive state", val));
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Reads the analog table and counts rows whose state is LOW, WARNING, ALARM, UNKNOWN or
        /// NOT_CONNECTED. NOT_CONNECTED rows are skipped entirely when ignoreNotConnected is true.
        /// </summary>
        private ElementResult getAnalogState(SNMP snmp, IPAddress targetIP, Boolean ignoreNotConnected)
        {
            Variable[,] table = null;
            ElementResult result = new ElementResult();
            result.elementsChecked = 0;
            result.elementWithErrors = 0;
            result.error = false;
            result.message = new StringBuilder();
            try
            {
                // The table is fetched with the SNMP community string "public". Rows are elements
                // and columns are the element attributes.
                table = snmp.getSNMPTable(targetIP, ANALOG_ELEMENT, "public");
                // An empty table gives zero rows, so the result reports zero checked and no error.
                int length = table.GetLength(0);
                for (int i = 0; i < length; i++)
                {
                    try
                    {
                        // Each row's Data is read as text and then parsed. A non-numeric type or
                        // state makes int.Parse throw, and that aborts the whole table read, not
                        // just the row.
                        string name = table[i, ANALOG_NAME - 1].Data.ToString();
                        int typeInt = int.Parse(table[i, ANALOG_TYPE - 1].Data.ToString());
                        ElementType type;
                        // Values the enum does not define become UNKNOWN. A type of 12 becomes
                        // UNKNOWN and only affects the message text, while an undefined state such
                        // as 9 counts as an error.
                        if (Enum.IsDefined(typeof(ElementType), typeInt))
                            type = (ElementType)typeInt;
                        else
                            type = ElementType.UNKNOWN;
                        int statusInt = int.Parse(table[i, ANALOG_STATE - 1].Data.ToString());
                        ElementStatus status;
                        if (Enum.IsDefined(typeof(ElementStatus), statusInt))
                            status = (ElementStatus)statusInt;
                        else
                            status = ElementStatus.UNKNOWN;

                        result.elementsChecked++;
                        // NORMAL, ON, OFF and PULSE pass. Every other state, including any
                        // undefined value mapped to UNKNOWN, is treated as bad.
                        if (status == ElementStatus.LOW || status == ElementStatus.WARNING || status == ElementStatus.ALARM || status == ElementStatus.UNKNOWN || status == ElementStatus.NOT_CONNECTED)
                        {
                            //ignore the current element if not connected is ignored
                            if (ignoreNotConnected && status == ElementStatus.NOT_CONNECTED)
                            {
                            }
                            else
                            {
                                result.error = true;
                                result.elementWithErrors++;

                                result.message.AppendLine(string.Format(ANALOG_MSG, status.ToString(), name, type.ToString()));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Sky Control analog table element " + i.ToString(), ex);
                        // Rethrowing here sends the exception to the outer catch, so a row failure
                        // is logged twice and wrapped twice before it reaches action.
                        throw new Exception("Could not read analog element information.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Sky Control analog table ", ex);
                // Wraps any failure, including the table fetch itself, so action sees one
                // consistent message per table.
                throw new Exception("Could not read analog element information.", ex);
            }
            return result;
        }

        /// <summary>
        /// Reads the digital table the same way as getAnalogState, but only ALARM, UNKNOWN and
        /// NOT_CONNECTED count as bad. LOW and WARNING pass here, and no ignore option exists.
        /// </summary>
        private ElementResult getDigitalState(SNMP snmp, IPAddress targetIP)
        {
            Variable[,] table = null;
            ElementResult result = new ElementResult();
            result.elementsChecked = 0;
            result.elementWithErrors = 0;
            result.error = false;
            result.message = new StringBuilder();
            try
            {
                table = snmp.getSNMPTable(targetIP, DIGITAL_ELEMENT, "public");
                int length = table.GetLength(0);
                for (int i = 0; i < length; i++)
                {
                    try
                    {
                        string name = table[i, DIGITAL_NAME - 1].Data.ToString();
                        int typeInt = int.Parse(table[i, DIGITAL_TYPE - 1].Data.ToString());
                        ElementType type;
                        if (Enum.IsDefined(typeof(ElementType), typeInt))
                            type = (ElementType)typeInt;
                        else
                            type = ElementType.UNKNOWN;
                        int statusInt = int.Parse(table[i, DIGITAL_STATE - 1].Data.ToString());
                        ElementStatus status;
                        if (Enum.IsDefined(typeof(ElementStatus), statusInt))
                            status = (ElementStatus)statusInt;
                        else
                            status = ElementStatus.UNKNOWN;

                        result.elementsChecked++;
                        // Unlike the analog check, NOT_CONNECTED always fails here, whatever the
                        // ignoreNotConnected parameter says.
                        if (status == ElementStatus.ALARM || status == ElementStatus.UNKNOWN || status == ElementStatus.NOT_CONNECTED)
                        {
                            result.error = true;
                            result.elementWithErrors++;

                            result.message.AppendLine(string.Format(DIGITAL_MSG, status.ToString(), name, type.ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Sky Control digital table element " + i.ToString(), ex);
                        throw new Exception("Could not read digital element information.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Sky Control digital table ", ex);
                throw new Exception("Could not read digital element information.", ex);
            }
            return result;
        }

        /// <summary>
        /// Reads the actuator table and flags a row when its state differs from the wanted state or
        /// is UNKNOWN. Both values pass through the same undefined-to-UNKNOWN mapping.
        /// </summary>
        private ElementResult getActuatorState(SNMP snmp, IPAddress targetIP)
        {
            Variable[,] table = null;
            ElementResult result = new ElementResult();
            result.elementsChecked = 0;
            result.elementWithErrors = 0;
            result.error = false;
            result.message = new StringBuilder();
            try
            {
                table = snmp.getSNMPTable(targetIP, ACTUATOR, "public");
                int length = table.GetLength(0);
                for (int i = 0; i < length; i++)
                {
                    try
                    {
                        string name = table[i, ACTUATOR_NAME - 1].Data.ToString();
                        int typeInt = int.Parse(table[i, ACTUATOR_TYPE - 1].Data.ToString());
                        ElementType type;
                        if (Enum.IsDefined(typeof(ElementType), typeInt))
                            type = (ElementType)typeInt;
                        else
                            type = ElementType.UNKNOWN;
                        int statusInt = int.Parse(table[i, ACTUATOR_STATE - 1].Data.ToString());
                        ElementStatus status;
                        if (Enum.IsDefined(typeof(ElementStatus), statusInt))
                            status = (ElementStatus)statusInt;
                        else
                            status = ElementStatus.UNKNOWN;
                        int wantStatusInt = int.Parse(table[i, ACTUATOR_STATE - 1].Data.ToString());
                        ElementStatus wantStatus;
                        if (Enum.IsDefined(typeof(ElementStatus), wantStatusInt))
                            wantStatus = (ElementStatus)wantStatusInt;
                        else
                            wantStatus = ElementStatus.UNKNOWN;

                        result.elementsChecked++;
                        // A row with an undefined state fails even if both values map to UNKNOWN
                        // and so compare equal.
                        if (status != wantStatus || status == ElementStatus.UNKNOWN)
                        {
                            result.error = true;
                            result.elementWithErrors++;

                            result.message.AppendLine(String.Format(ACTUATOR_MSG, status.ToString(), name, type.ToString(), wantStatus.ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Sky Control actuator table element " + i.ToString(), ex);
                        throw new Exception("Could not read actuator element information.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Sky Control actuator table ", ex);
                throw new Exception("Could not read actuator element information.", ex);
            }
            return result;
        }

        /// <summary>
        /// Listing is not offered by this agent. Any caller gets NotSupportedException.
        /// </summary>
        public override string getList(string information)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No configurations are offered. Callers must expect NotSupportedException rather than an
        /// empty list.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// True when the required "ip" parameter is missing. action uses it to skip the whole run.
        /// </summary>
        private bool no_arguments()
        {
            return (isParameterEmpty("ip"));
        }
    }

    /// <summary>
    /// Type codes as read from each table's type column. Codes not listed here, such as 12, map to
    /// UNKNOWN (-1) and only affect the message text.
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
    /// State codes as read from each table's state column. The readers decide which values count as
    /// bad, and any value not listed maps to UNKNOWN (-1).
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
}
