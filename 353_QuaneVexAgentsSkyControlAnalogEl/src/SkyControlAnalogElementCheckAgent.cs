/*
 * Checks one named analog sensor on a networked device over SNMP v2 and reports the result through
 * the agent's success or failure events. action requires the ip and sensor parameters and parses
 * optional low and warning thresholds into fields. It then resolves the host, confirms the host is
 * online and calls getAnalogState. getAnalogState reads the element table, records the reading in
 * mValues and builds the result. action must set the flag and threshold fields before
 * getAnalogState runs, because that method reads them directly. getList reads the same table
 * through getAnalogNames and returns the sensor names as a bracketed list.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common;
using System.Net;
using QuaneVex.DataTypes.Agents;
using Lextm.SharpSnmpLib;
using QuaneVex.DataTypes.Events;
using System.Threading;
using System.Text;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;

namespace QuaneVex.Agents.SkyControlAnalogElementCheckAgent
{
    ///<summary>
    /// Checks an analog element of a Sky Control device </summary>
    [QuaneVex.DataTypes.Agents.AgentAttribute("SkyControlAnalogElementCheckAgent",
        "C8A6FFF6-214B-4fea-8A5D-B47F898438C7",
        true,
        Author = "Alex Miller",
        Version = "1.0",
        CreateDate = "31.07.2011",
        Category = "Network")]
    public class SkyControlAnalogElementCheckAgent : GenericAgent // BasolmeDor 
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SkyControlAnalogElementCheckAgent));
        // Analog element table

        private const string ANALOG_ELEMENT = ".1.3.6.1.4.1.7788.1.4";
        /// <summary>
        /// Column numbers within the element table. The code subtracts 1 to index the returned
        /// array, so the name column 5 is read from array column 4.
        /// </summary>
        private const int ANALOG_TYPE = 4;
        private const int ANALOG_NAME = 5;
        private const int ANALOG_STATE = 7;
        private const int ANALOG_VALUE = 8;
        private const int ANALOG_LOW = 10;
        private const int ANALOG_WARNING = 11;
        
        // Messages
        private const string ANALOG_MSG = "{1} (type:{2}) state is bad : {0}, Value:{3}";
        /// <summary>
        /// Placeholders are {0} the reading, {1} the sensor name, {2} its type, {3} the threshold
        /// crossed and {4} the word low or alarm. For example, 150, Room, TEMPERATURE, 200, low
        /// gives Room (type:TEMPERATURE) reading is bad 150,Threshold low:200.
        /// </summary>
        private const string ANALOG_BAD_READING = "{1} (type:{2}) reading is bad {0},Threshold {4}:{3}";
        


        /// <summary>
        /// Outcome of one check. error becomes true at the first failed test and stays true, and
        /// message collects one line per finding for use as the event text.
        /// </summary>
        struct ElementResult
        {
            public bool error;
            public StringBuilder message;
        }//eof struct
      

        /// <summary>
        /// Sensor name taken from the parameters. Rows are matched against it by exact,
        /// case-sensitive string equality.
        /// </summary>
        string sensorChosen = string.Empty;

        /// <summary>
        /// User thresholds. Both are reset to 0 at the start of every action and passed to
        /// getAnalogState. That method replaces its own copies with the device values when the
        /// matching flag below is false.
        /// </summary>
        int lowThresh = 0;
        int warningThresh = 0;

        /// <summary>
        /// Holds the reading keyed by sensor name. It is created fresh in each action and attached
        /// to the final success or failure event.
        /// </summary>
        MeasurementValues mValues;

        /// <summary>
        /// True when the user supplied the low or the warning threshold. If either is true,
        /// getAnalogState stops treating the device's LOW, WARNING and ALARM states as errors and
        /// judges only the value against the thresholds.
        /// </summary>
        bool useUserLow;
        bool useUserAlarm;

        ///<summary>
        /// Implementation of the action function. </summary>
        ///<remarks name="action">
        /// </remarks>
        public override void action()
        {
            // Without both ip and sensor the method returns without firing any event.
            if (no_arguments())
                return;

            // try to get ip adress of a hostname
            IPAddress ip = null;
            SNMP snmp;

            // Used for results!
            ElementResult res = new ElementResult();
            // Resets the thresholds so a value from an earlier run cannot carry into this one when
            // a threshold parameter is absent.
            lowThresh = 0;
            warningThresh = 0;

            

            try
            {
                res.message = new StringBuilder();
                res.error = false;

                mValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Complex);
                



                this.sensorChosen = Parameter["sensor"];

                // An absent or empty threshold parameter means the device's own threshold column
                // is used instead.
                if (!isParameterEmpty("lowThresh"))
                {

                    // A value that is present but not an integer, such as 12.5, fails the whole
                    // check before any SNMP request is sent.
                    if (!int.TryParse(Parameter["lowThresh"], out lowThresh))
                    {
                        //errornious parameter for threshold value
                        this.FireExecuteFailedEvent(this,
                            new ExecuteEventArgs(0,
                                                           this.Guid, "Error with parameter low threshold. Is the value correct?"));
                        return;
                    }
                    useUserLow = true;
                }
                else
                {
                    //take the value read from the device
                    useUserLow = false;
                }//esle

                if (!isParameterEmpty("warnThresh"))
                {
                    if (!int.TryParse(Parameter["warnThresh"], out warningThresh))
                    {
                        //errornious parameter for threshold value
                        this.FireExecuteFailedEvent(this,
                            new ExecuteEventArgs(0,
                                                           this.Guid, "Error with parameter warning threshold. Is the value correct?"));
                        return;
                    }
                    useUserAlarm = true;
                }
                else
                {
                    //take the value read from the device
                    useUserAlarm = false;
                }//esle

                // The client and address created here are used by getAnalogState below. Any
                // exception in this block, including a hostname DNS cannot resolve, is reported as
                // the device being offline.
                snmp = new SNMP(SNMP.Version.v2);
                snmp.Timeout = 10000;

                if (!IPAddress.TryParse(Parameter["ip"].ToString(), out ip))
                {
                    // A value that is not an IP literal is treated as a hostname, and the first
                    // address DNS returns is used.
                    ip = Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
                }//eof if

                // check if the device is online
                if (!snmp.isDeviceOnline(ip))
                {
                    // Retries once after a five-second pause, so a single missed reply does not
                    // mark the device offline.
                    Thread.Sleep(5000);
                    if (!snmp.isDeviceOnline(ip))
                    {
                        this.FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3),
                                                        this.Guid, "Device seems to be offline."));
                        return;
                    }//eof iuf
                }//eof if
            }
            catch (Exception ex)
            {
                log4.Error("Sky Control Analog IP Block", ex);
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3),
                                                this.Guid, "Device seems to be offline."));
                return;
            }


            // getAnalogState wraps its failures in an Exception whose message, Could not read
            // analog element information., becomes the failure text.
            try
            {
                // read analog element
                res = getAnalogState(snmp, ip, sensorChosen, lowThresh, warningThresh);

            }
            catch (Exception ex)
            {
                // Only exceptions that carry an inner exception are logged. The wrapped ones
                // thrown by getAnalogState always carry one.
                if (ex.InnerException != null)
                    log4.Error("Sky Control Analog getAnalogState", ex);

                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3),
                                            this.Guid, ex.Message));
                return;
            }//eof try-catch

            // Both outcomes carry the collected message lines and the measured values.
            if (res.error)
                this.FireExecuteFailedEvent(this,
                    new ExecuteEventArgs(0,
                                                   this.Guid, res.message.ToString(),mValues));
            else
                this.FireExecuteSuccessEvent(this,
                    new ExecuteEventArgs(0,
                                                   this.Guid, res.message.ToString(), mValues));
        }//action

        /// <summary>
        /// Retrieves the state of the chosen analog element
        /// </summary>
        /// <param name="snmp"></param>
        /// <param name="targetIP"></param>
        /// <returns></returns>
        private ElementResult getAnalogState(SNMP snmp, IPAddress targetIP, String name, int lowLevel, int alarmLevel)
        {
            Variable[,] temp = null;

            ElementResult res;
            res.error = false;
            res.message = new StringBuilder();

            try
            {
                // LOAD SNMP TABLE - Array should be for each row a type, name and a value
                temp = snmp.getSNMPTable(targetIP, ANALOG_ELEMENT, "public");

                // Every row is scanned. If the table has no rows or no row matches the name, res
                // keeps no error and an empty message, so action fires the success event with
                // empty text.
                for (int i = 0, rows = temp.GetLength(0); i < rows; i++)
                {
                    try
                    {
                        String temp_name = temp[i, ANALOG_NAME - 1].Data.ToString();

                        // When several rows share the name, each is evaluated in turn and the
                        // messages accumulate. Thresholds are re-read per row, and once a row sets
                        // error, later rows add no OK line.
                        if (temp_name.Equals(name))
                        {
                            // A cell that is not an integer makes int.Parse throw, which aborts
                            // the whole scan through the catch below rather than skipping the row.
                            int type = int.Parse(temp[i, ANALOG_TYPE - 1].Data.ToString());

                            ElementType typeValue;


                            // Codes absent from the enum, such as type 12 or state 9, become
                            // UNKNOWN instead of being cast.
                            if (Enum.IsDefined(typeof(ElementType), type))
                                typeValue = (ElementType)type;
                            else
                                typeValue = ElementType.UNKNOWN;

                            ElementStatus elementState;
                            int state = int.Parse(temp[i, ANALOG_STATE - 1].Data.ToString());

                            if (Enum.IsDefined(typeof(ElementStatus), state)) 
                                elementState = (ElementStatus)state;
                            else
                                elementState = ElementStatus.UNKNOWN;


                            int value = int.Parse(temp[i, ANALOG_VALUE - 1].Data.ToString());
                            // The reading is recorded before any test, so it is reported whether
                            // the check passes or fails.
                            mValues.setValue(temp_name, value);

                            // Device thresholds are read only for a bound the user left unset. A
                            // user low threshold therefore pairs with the device warning
                            // threshold, and the reverse also holds.
                            if(!useUserLow)
                                lowLevel = int.Parse(temp[i, ANALOG_LOW - 1].Data.ToString());
                            
                            if (!useUserAlarm)
                                alarmLevel = int.Parse(temp[i, ANALOG_WARNING - 1].Data.ToString());

                            // States the device reports as bad. With no user thresholds each of
                            // them is an error. With any user threshold only NOT_CONNECTED and
                            // UNKNOWN still are, so a reading within the user's limits passes
                            // despite a device LOW, WARNING or ALARM state.
                            if (elementState == ElementStatus.LOW ||
                                elementState == ElementStatus.WARNING ||
                                elementState == ElementStatus.ALARM ||
                                elementState == ElementStatus.UNKNOWN ||
                                elementState == ElementStatus.NOT_CONNECTED)
                            {
                                if ((!useUserAlarm) && !useUserLow)
                                {
                                    res.error = true;
                                    res.message.AppendLine(String.Format(ANALOG_MSG, elementState.ToString(), temp_name, typeValue, value));
                                }
                                else if (elementState == ElementStatus.NOT_CONNECTED || elementState == ElementStatus.UNKNOWN)
                                {
                                    res.error = true;
                                    res.message.AppendLine(String.Format(ANALOG_MSG, elementState.ToString(), temp_name, typeValue, value));
                                }//eof else if
                                
                             }//eof if

                            // The low bound is tested first and then the alarm bound, so at most
                            // one threshold line is added per row, and values equal to a bound
                            // pass. With low 200 and alarm 300, a value of 150 reports low, 350
                            // reports alarm, and 200 or 300 report nothing.
                            if (value < lowLevel)
                            {
                                res.error = true;
                                res.message.AppendLine(String.Format(ANALOG_BAD_READING, value, temp_name, typeValue, lowLevel,"low"));
                            }//eof if
                            else if (value > alarmLevel)
                            {
                                res.error = true;
                                res.message.AppendLine(String.Format(ANALOG_BAD_READING, value, temp_name, typeValue, alarmLevel, "alarm"));
                            }//if

                            if (!res.error)
                            {
                                // With device thresholds the OK line quotes the raw low and
                                // warning cells. With user thresholds it shows only the value.
                                if (!useUserAlarm && !useUserLow)
                                {
                                    log4.Debug("Analog sensor value: " + temp[i, ANALOG_LOW - 1].Data.ToString());
                                    res.message.AppendLine("Analog Element(" + sensorChosen + ") OK, Value: " + value +
                                        " Threshold low: " + temp[i, ANALOG_LOW - 1].Data.ToString() + " Threshold warning: " + temp[i, ANALOG_WARNING - 1].Data.ToString());

                                }
                                else
                                {

                                    res.message.AppendLine("Analog Element(" + sensorChosen + ") OK, Value: " + value);
                                }//else

                            }//if
                        }//if
                    }
                    catch (Exception ex)
                    {
                        // A failure in any row is logged with its row index and rethrown wrapped,
                        // then wrapped again by the outer catch.
                        log4.Error("Sky Control analog table element " + i.ToString(), ex);

                        throw new Exception("Could not read analog element information.", ex);
                    }//eof try-catch
                }//eof for


            }
            catch (Exception ex)
            {
                log4.Error("Sky Control analog table ", ex);

                throw new Exception("Could not read analog element information.", ex);
            }//eof try-catch

            return res;

        }//getAnalogState

        /// <summary>
        /// Retrieves value name of currently connected analog elements
        /// </summary>
        /// <param name="snmp"></param>
        /// <param name="targetIP"></param>
        /// <returns></returns>
        private List<String> getAnalogNames(SNMP snmp, IPAddress targetIP)
        {
            // Returns the name cell of every row in table order. If any row cannot be read, the
            // whole call fails.
            List<String> l = new List<String>();
            Variable[,] temp = null;

            try
            {
                // GET TABLE - Array should be for each row name, type, enabled, state and a value
                temp = snmp.getSNMPTable(targetIP, ANALOG_ELEMENT, "public");


                for (int i = 0, rows = temp.GetLength(0); i < rows; i++)
                {
                    try
                    {
                        String temp_name = temp[i, ANALOG_NAME - 1].Data.ToString();
                        l.Add(temp_name);

                    }
                    catch (Exception ex)
                    {
                        log4.Error("Sky Control Analog getNames " + i.ToString(), ex);

                        throw new Exception("Failed to read analog element information", ex);
                    }//eof try-catch
                }//eof for


            }
            catch (Exception ex)
            {
                log4.Error("Sky Control Analog getNames", ex);

                throw new Exception("Failed to read analog element information", ex);
            }//eof try-catch

            return l;
        }//getNames

        
        

        ///<summary>
        /// Checks if there are the correct number of arguments.</summary>
        ///<retuns> true if there are no arguments.</return>
        ///<remarks>
        /// isParameterEmpty check if an argument is empty or not given at all</remarks>
        private bool no_arguments()
        {
            // Both ip and sensor are required by action. getList does not call this check.
            return base.isParameterEmpty("ip") || base.isParameterEmpty("sensor");
        }//no_arguments

        /// <summary>
        /// This function is used to list the available analog sensors that can be monitored within a PDU
        /// 
        /// </summary>
        /// <param name="information"></param>
        /// <returns></returns>
        public override string getList(string information)
        {
            try
            {
                IPAddress ip = null;
                SNMP snmp;




                // try to get ip adress of a hostname
                try
                {
                    // Uses the client's default constructor and checks reachability once, without
                    // the retry or timeout that action sets up.
                    snmp = new SNMP();
                    if (!IPAddress.TryParse(Parameter["ip"].ToString(), out ip))
                    {
                        ip = Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
                    }//eof if

                    // check if the device is online
                    if (!snmp.isDeviceOnline(ip))
                    {
                        // A failure here is signalled both by the failed event and by an empty
                        // return string.
                        this.FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3),
                                                        this.Guid, "Device seems to be offline."));
                        return String.Empty;
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Sky Control Overall IP Block", ex);
                    this.FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3),
                                                    this.Guid, "Device seems to be offline."));
                    return String.Empty;
                }

                
                // read list elements
                List<String> names = getAnalogNames(snmp, ip);

                // Builds the list by hand, wrapping each name with keyLabelToJson and a 1-based
                // index. For names A and B the string is [ plus keyLabelToJson(A, "1"), a comma,
                // keyLabelToJson(B, "2") and ]. With no names it is [].
                string s = "[";

                int cnt = 1;
                foreach (string name in names)
                {
                    s += keyLabelToJson(name, cnt.ToString());
                    s += ",";
                    cnt++;
                }//foreach
                // Removes the comma left after the last entry. This step is skipped for an empty
                // list so the opening bracket is not cut.
                if (names.Count > 0)
                    s = s.Substring(0, s.Length - 1);


                s += "]";

                return s;

            }
            catch(Exception ex)
            {
                // Errors from getAnalogNames arrive wrapped and are logged. The caller gets an
                // empty string along with the failed event.
                if (ex.InnerException != null)
                    log4.Error("Sky Control Analog getList()", ex);

                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3),
                                             this.Guid, ex.Message));
                return string.Empty;
            }//eof try-catch


        }
    }//eof class SkyControlAnalogElementCheckAgent
}//eof namespace
