/*
 * Polls a device over SNMP and turns its unit, sensor, port and event tables into one pass/fail
 * event. action resolves the ip parameter to an address, checks that the device answers and that
 * SNMP is reachable, then calls getDASHealth. getDASHealth reads the four tables in turn and
 * builds an ElementResult: an error flag that, once set, stays set, plus a multi-line message.
 * Event rows are kept only if their severity is below Notify and skipEventEntry does not drop them
 * as older than a day. action fires a failure event with the message if any check set the flag,
 * otherwise a success event.
 */
using System;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using Lextm.SharpSnmpLib;
using System.Text;
using System.Globalization;

namespace QuaneVex.Agents.ModularDASHealthAgent
{
    [Agent("ModularDASHealthAgent", "0A421772-3155-4984-8901-643F0A680189",true, Author = "Alex Example", Version = "1.0",CreateDate = "06.03.2012", Category = "Network")]
    public class ModularDASHealthAgent : GenericAgent
    {
        /// <summary>
        /// Result of a health read, passed by value from getDASHealth back to action.
        /// </summary>
        private struct ElementResult
        {
            /// <summary>
            /// Any check that finds a bad value sets this to true, and no later step resets it, so
            /// one bad row fails the whole run.
            /// </summary>
            public bool error;
            /// <summary>
            /// One line per finding, joined into the fired event's text.
            /// </summary>
            public StringBuilder message;
        }

        private MeasurementValues mValues;

        /// <summary>
        /// One logger shared by all instances; table-read failures log at Error, the rest at Debug.
        /// </summary>
        private static readonly log4net.ILog log4 =
           log4net.LogManager.GetLogger(typeof(ModularDASHealthAgent));

        //OIDs for the connUnit Mib Table
        private const String CONNUNIT_TABLE = ".1.3.6.1.3.94.1.6";
        /// <summary>
        /// Column numbers here and in the other tables count from 1, so each lookup subtracts 1 for
        /// the zero-based array; CONN_NAME 20 reads array column 19.
        /// </summary>
        private const int CONN_NAME = 20;
        private const int CONN_STATE = 5;
        private const int CONN_HEALTH = 6;

        //ConnUnitSensorTable
        private const String CONNUNIT_SENSOR = ".1.3.6.1.3.94.1.8";
        /// <summary>
        /// Sensor table columns, read from every row of the sensor table.
        /// </summary>
        private const int CSENSOR_NAME = 3;
        private const int CSENSOR_HEALTH = 4;
        private const int CSENSOR_MSG = 6;

        //connUnitEventTable
        private const String CONNUNIT_EVENTS = ".1.3.6.1.3.94.1.11";
        /// <summary>
        /// Event table columns; CEVENT_SEVER holds the value compared with the EventSeverity
        /// numbers.
        /// </summary>
        private const int CEVENT_TIME = 4;
        private const int CEVENT_SEVER = 6;
        private const int CEVENT_DESCR = 9;

        //ConnUnitPortTable
        private const String CONNUNIT_PORTS = ".1.3.6.1.3.94.1.10";
        /// <summary>
        /// Port table columns; the health column is read as PortHealth, not ConnElementHealth.
        /// </summary>
        private const int CPORT_NAME = 17;
        private const int CPORT_STATE = 6;
        private const int CPORT_HEALTH = 7;


        /// <summary>
        /// Fires exactly one success or failure event per run, except that an error thrown in the
        /// reachability checks can fire a failure before the health read fires its own.
        /// </summary>
        public override void action()
        {
            // Declared outside the try so the health read after it can still use the resolved
            // address and client.
            System.Net.IPAddress ip=null;
            SNMP snmp = null;
            if (no_arguments())
                return;
            ElementResult result = new ElementResult();
            try
            {
                mValues = new MeasurementValues(MeasurementUnit.Integer);
                snmp = new SNMP(2);
                // A literal address is used as is; anything else goes through DNS and takes the
                // first address, and a name that does not resolve throws into the catch below.
                if (!System.Net.IPAddress.TryParse(Parameter["ip"].ToString(), out ip))
                {
                    //parse hostname to ip
                    ip = Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
                }

                // A device that does not answer ends the run with a single failure, before any
                // SNMP table is read.
                if (!snmp.isDeviceOnline(ip))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Device seems to be offline"));
                    return;
                }
                // This failure returns, so the health read does not run and fires no second
                // event.
                if (!snmp.isPossible(Parameter["ip"]))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Device SNMP seems to be not accesable"));
                    return;
                }
                
            }
            catch (Exception e)
            {
                // Lookup and reachability errors are logged at Debug only; the fired event is the
                // visible signal.
                log4.Debug("ModularDAS action info",e);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Device seems to be offline"));

               
            }

            try
            {
                result = this.getDASHealth(snmp, ip);
            }
            catch (Exception e)
            {
                log4.Debug("ModularDAS action health",e);
                result.error = true;
                result.message.AppendLine("Could not read Modular DAS Health");
            }
            // The failure text lists every finding from all four tables, not just the first.
            if (result.error)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Modular DAS Health ERROR: " + System.Environment.NewLine + result.message.ToString()));
                return;
            }

            FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, "Modular DAS Health OK: " + System.Environment.NewLine + result.message.ToString()));

        }

        /// <summary>
        /// Reads the connUnit, sensor, port and event tables with the community string "public",
        /// each in its own try block. A failure in one table adds a "Could not read" line and sets
        /// the error flag, but the later tables are still read.
        /// </summary>
        private ElementResult getDASHealth(SNMP snmp, IPAddress targetIp)
        {
            ElementResult result = new ElementResult();
            result.error = false;
            result.message = new StringBuilder();
            
            try
            {
                Variable[,] vars = snmp.getSNMPTable(targetIp, ModularDASHealthAgent.CONNUNIT_TABLE, "public");
                for (int i = 0, max = vars.GetLength(0); i < max; i++)
                {

                    // Row i is one unit; the name is used only in the message text.
                    String name = vars[i, CONN_NAME - 1].Data.ToString();
                    
                    // int.Parse throws on a non-numeric cell, which ends this table's loop through
                    // the catch below; the rows already read keep their lines.
                    ConnState state = (ConnState)int.Parse(vars[i, CONN_STATE - 1].Data.ToString());
                    // Any state other than Online fails the run; Unknown, Offline and Bypassed all
                    // count.
                    if (state!=ConnState.Online)
                    {
                        result.error = true;
                    }
                    // The state line is added before the health check, so an Unused unit still
                    // shows its state.
                    result.message.AppendLine("ConnUnit " + name + " is " + state.ToString());

    
                    ConnElementHealth health = (ConnElementHealth)int.Parse(vars[i, CONN_HEALTH - 1].Data.ToString());
                    // Unused health is neither an error nor reported: the loop continues before
                    // the health line is added.
                    if (health ==ConnElementHealth.Unused)
                    {
                        //skip unused healthes
                        log4.Debug("ConnUnit " + name + " is unused,skipped!");
                        continue;
                    }
                    if (health != ConnElementHealth.OK)
                    {
                        result.error = true;
                    }

                    
                    result.message.AppendLine("ConnUnit health is " + health.ToString());
                }
            }
            catch (Exception e)
            {
                log4.Error("ModularDASHealth connUnit", e);
                result.message.AppendLine("Could not read connUnit health");
                result.error = true;
            }

            try
            {
                //checking connUnitSensorTable
                Variable[,] vars = snmp.getSNMPTable(targetIp, ModularDASHealthAgent.CONNUNIT_SENSOR, "public");
                // Only sensors whose health is not OK produce a line, so a healthy sensor table
                // adds nothing to the message. Unlike the connUnit loop, a sensor reporting Unused
                // is flagged as an error here.
                for (int i = 0, max = vars.GetLength(0); i < max; i++)
                {

                    String info = vars[i,CSENSOR_NAME-1].Data.ToString();
                    ConnElementHealth health = (ConnElementHealth)int.Parse(vars[i, CSENSOR_HEALTH - 1].Data.ToString());
                    String msgInfo = vars[i, CSENSOR_MSG - 1].Data.ToString();
                    if (health != ConnElementHealth.OK)
                    {
                        result.error = true;
                        result.message.AppendLine("Sensor " + info + " has a bad state: " + health.ToString() + " Info: " + msgInfo);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("ModularDASHealth connUnit", e);
                result.message.AppendLine("Could not read sensor information");
                result.error = true;
            }
            
            try
            {
                //checking connUnitPortTable
                Variable[,] vars = snmp.getSNMPTable(targetIp, ModularDASHealthAgent.CONNUNIT_PORTS, "public");
                for (int i = 0, max = vars.GetLength(0); i < max; i++)
                {

                    String info = vars[i, CPORT_NAME - 1].Data.ToString();
                    ConnState state = (ConnState)int.Parse(vars[i, CPORT_STATE - 1].Data.ToString());
                    // A port that is not Online adds a line and sets the error flag, and its
                    // health is still checked, so one port can add two lines.
                    if (state!=ConnState.Online)
                    {
                        result.error = true;
                        result.message.AppendLine("Port  " + info + " state is " + state.ToString());
                    }

                    PortHealth health = (PortHealth)int.Parse(vars[i, CPORT_HEALTH - 1].Data.ToString());
                    

                    // Both OK and Unused pass; Warning, Failure, NotParticipating, Initializing,
                    // Bypass and Unknown all fail the run.
                    if (health != PortHealth.OK && health != PortHealth.Unused)
                    {
                        result.error = true;
                        result.message.AppendLine("Port " + info + " health is " + health.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("ModularDASHealth connPort", e);
                result.message.AppendLine("Could not read port information");
                result.error = true;
            }

            try
            {
                //checking connUnitEventTable
                Variable[,] vars = snmp.getSNMPTable(targetIp, ModularDASHealthAgent.CONNUNIT_EVENTS, "public");
                int max = vars.GetLength(0);

                //we dont want to spam all events with each sever agent execute, so we have to count and only log one message  
                int eventCount = 0;
                for (int i = 0; i < max; i++)
                {
                    
                    /*
                     * Event messages arrive with level debug - warning,if the are some problems we should get an error message
                     */


                    int eventValue = Int32.Parse(vars[i, CEVENT_SEVER- 1].Data.ToString());
                    // A number with no matching member still casts; its ToString then prints the
                    // number itself.
                    EventSeverity sever = (EventSeverity)eventValue;
                    // Only values below Notify (7) are reported, so Unknown through Warning (1 to
                    // 6) count, and Notify, Info, Debug and Mark are ignored.
                    if (eventValue < (int)EventSeverity.Notify)
                    {
                       
                        //the cimom date is a bit ugly, it looks like this  [2012-03-20 12:23:23]
                        String evDate = vars[i, CEVENT_TIME - 1].Data.ToString();
                        // Removing the square brackets leaves a time text that ParseExact can read
                        // against the exact format below.
                        if (evDate.Contains("["))
                        {
                            evDate = evDate.Replace("[", "");
                        }
                        if (evDate.Contains("]"))
                        {
                            evDate = evDate.Replace("]", "");
                        }

                        log4.Debug("DateString:" + evDate);
                        
                        // Text that does not match this exact format makes ParseExact throw, which
                        // ends the event check with "Could not read events".
                        DateTime date = DateTime.ParseExact(evDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                        log4.Debug("Dateparsed:" + date.ToString());

                        // Old rows are dropped before eventCount is incremented, so they affect
                        // neither the count nor the error flag.
                        if (skipEventEntry(date))
                        {
                            //skip already known event entries
                            continue;
                        }

                        eventCount++;
                        String eventMessage = vars[i, CEVENT_DESCR - 1].Data.ToString();
                        //per definition of agent level we have 
                        /*
                         * 2 emergency 
                         * 3 alert
                         * 4 critical
                         * 5 error
                         * 6 warning
                         * 7 notify
                         * 8 info
                         * 9 debug
                         * 10 mark
                         */

                        result.error = true;//only bad event entries comes with level error or warning
                        result.message.AppendLine("Event occured at " + date.ToString() + ", Severity: " + sever.ToString() + ",Msg:" + eventMessage);
                    }
                }

                // eventCount counts only rows that passed both filters, so this line also appears
                // when the table has rows but none are recent and severe.
                if (eventCount == 0)
                {
                    result.message.AppendLine("No events in the last 24 hours");
                }
            }
            catch (Exception e)
            {
                log4.Error("ModularDASHealth connEvent", e);
                result.message.AppendLine("Could not read events");
                result.error = true;
            }

            // Returned by value; action reads the flag and message from this copy.
            return result;
        }


        /// <summary>
        /// the modular das allows only 38 events, viewable with the webinterface, we want to skip
        /// all old events in the last 24 hours
        /// </summary>
        /// <param name="compareDate"></param>
        /// <returns> true if you want to skip the event entry</returns>
        private bool skipEventEntry(DateTime compareDate)
        {
           
         
            // The cutoff is local time exactly one day before the call. With the clock at 10:00,
            // an entry from 09:00 the previous day is 25 hours old, falls before the cutoff and is
            // skipped, while one from 11:00 the previous day is kept.
            if (compareDate < DateTime.Now.AddDays(-1))
            {
                return true;
            }

          

            return false;
        }






        /// <summary>
        /// Only the "ip" parameter is checked; when it is empty, action returns before creating any
        /// client and fires no event.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("ip");
        }
    }
}
