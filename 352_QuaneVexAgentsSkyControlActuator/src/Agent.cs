/*
 * Checks over SNMP whether a named actuator element on a device reports the expected state, and
 * lists the element names the device reports. action validates the ip and sensor parameters,
 * resolves the address and confirms the device answers. It then hands off to getActuatorState,
 * which walks the actuator table and fills both a text message and the shared mValues field, and
 * the outcome is reported through the failed or success event. getList follows the same address
 * and reachability steps, collects names through getActuatorNames and builds a JSON array from
 * them. Failures at any stage are logged and reported as a failed event instead of being thrown to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.DataTypes.Events;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Text;
using QuaneVex.Agent.Generics;
using socket = System.Net.Sockets;
    
namespace QuaneVex.Agents.SkyControlActuatorElementCheckAgent {
  /// <summary>
  /// Numeric states as reported in the device table; the reading code maps any value that matches
  /// no member to UNKNOWN (-1).
  /// </summary>
  public enum ElementStatus {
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
  /// Element type codes from the table; they are used only to label the type in mismatch messages,
  /// with undefined codes shown as UNKNOWN.
  /// </summary>
  public enum ElementType {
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
	WEBCAM =11,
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
    
  #region Agent

  [Agent("SkyControlActuatorElementCheckAgent", "BDE15EE5-1091-4bf9-AC7D-E40F44F5AE1F", true, Author = "Alex Example", Version = "1.0", CreateDate = "31.07.2011", Category = "Network")]
  public class SkyControlActuatorElementCheckAgent : GenericAgent {
    private static readonly ILog log4 = LogManager.GetLogger(typeof(SkyControlActuatorElementCheckAgent));

    /// <summary>
    /// Set from the sensor parameter in action and reused in the OK message built by
    /// getActuatorState.
    /// </summary>
    private string sensorChosen = string.Empty;
    /// <summary>
    /// Carries the outcome of one check: error turns true on any mismatch for the chosen element,
    /// and message collects one line per matching table row.
    /// </summary>
    private struct ElementResult {
		public bool error;
		public StringBuilder message;
	}

    /// <summary>
    /// Table OID walked for actuator rows; the integer constants below are 1-based column numbers,
    /// so each is reduced by one when indexing the returned array (the name column 5 reads index
    /// 4).
    /// </summary>
    private const string ACTUATOR = ".1.3.6.1.4.1.7788.1.6";
	private const int ACTUATOR_TYPE = 4;
	private const int ACTUATOR_NAME = 5;
	private const int ACTUATOR_STATE = 7;
	private const int ACTUATOR_WANTSTATE = 7;
	/// <summary>
	/// Format placeholders: {0} current state, {1} element name, {2} element type, {3} wanted
	/// state.
	/// </summary>
	private const string ACTUATOR_MSG = "{1}(type:{2}) state is bad : {0}, wanted state is: {3}";

    /// <summary>
    /// Recreated at the start of each action call and filled by getActuatorState, then attached to
    /// the event that action fires.
    /// </summary>
    private MeasurementValues mValues;
	    

    #region GenericAgent methods
    

    public override void action() {
        // Both ip and sensor are required; without them nothing runs and no event is fired.
        if (no_arguments()){
            return;
        }

        IPAddress IP = null;

        SNMP snmp;

        ElementResult er = new ElementResult();
        ElementStatus wantedStatus = ElementStatus.UNKNOWN;

        try {
	        er.message = new StringBuilder();
	        er.error = false;
	        mValues = new MeasurementValues(MeasurementUnit.IDENTOR);

	        sensorChosen = Parameter["sensor"];
            // Enum.IsDefined with a string matches member names only, so "on" becomes ON after
            // ToUpper. A numeric text such as "5" is not accepted and leaves the wanted state
            // UNKNOWN, so the table supplies it.
            if (!isParameterEmpty("wantedState") && Enum.IsDefined(typeof(ElementStatus),Parameter["wantedState"].ToUpper())){
                wantedStatus = (ElementStatus)Enum.Parse(typeof(ElementStatus), Parameter["wantedState"].ToUpper());
            }

            // SNMP
            snmp = new SNMP(SNMP.VERSION.V2);
            snmp.Timeout = 10000;

            // A value that is not a literal address is resolved through DNS and the first address
            // is used; a lookup failure throws and is reported below as offline.
            if (!IPAddress.TryParse(Parameter["ip"].ToString(), out IP)){
              IP = Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
            }

			// A failed reachability check is retried once after a 5 second pause before the device
			// is declared offline.
			if (!snmp.isDeviceOnline(IP)) {
				Thread.Sleep(5000);
				if (!snmp.isDeviceOnline(IP)) {
				    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
				    return;
				}
			}
		} catch (Exception e) {
			log4.Error("Sky Control Actuator IP Block", e);
			FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline.")); 
			return;
		}

        try {
		    er = getActuatorState(snmp, IP, sensorChosen, wantedStatus);
		} catch (Exception e) {
			// getActuatorState wraps every exception it throws, so the inner exception is set and
			// the full chain is logged, while e.Message is the wrapper's text.
			if (e.InnerException != null) {
				log4.Error("Sky Control Actuator getActuatorState", e);
			}
			FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, e.Message));
			return;
		}
		// A mismatch is reported as a failed event with code 0 and the measurements, unlike the
		// code-3 failures used for connectivity or read errors.
		if(er.error){
			FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, er.message.ToString(), mValues));
		  return;
		}

		// Also reached when no row carries the chosen name: error stays false and the message is
		// empty.
		FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, er.message.ToString(), mValues));
    }


    /// <summary>
    /// Walks every table row and checks each row whose name equals name exactly (case-sensitive).
    /// When wantedState arrives as UNKNOWN it is taken from the first matching row and kept for
    /// later matches, since the parameter itself is overwritten. Any parse or access error in a row
    /// aborts the whole walk with a wrapped exception.
    /// </summary>
    ElementResult getActuatorState(SNMP snmp, IPAddress targetIP, string name, ElementStatus wantedState) {
		Variable[,] result = null;
		ElementResult answer = new ElementResult();
		answer.error = false;
		answer.message = new StringBuilder();

		try {
			result = snmp.getSNMPTable(targetIP, ACTUATOR, "public");

			int rows = result.GetLength(0);

			for (int i = 0; i < rows; i++) {
                try{
  				    string theName = result[i, ACTUATOR_NAME - 1].Data.ToString();

				    if (theName.Equals(name)) {
					    int type = Int32.Parse(result[i, ACTUATOR_TYPE - 1].Data.ToString());
					    ElementType eType = Enum.IsDefined(typeof(ElementType), type)
				            ? (ElementType) type
				            : ElementType.UNKNOWN;

					    ElementStatus currStatus = ElementStatus.UNKNOWN;
					    int state = Int32.Parse(result[i, ACTUATOR_STATE - 1].Data.ToString());
					    if (Enum.IsDefined(typeof(ElementStatus), state)){
						    currStatus = (ElementStatus)state;
					    }
					    // The wanted state is read from the device row only when the caller gave
					    // no usable one.
					    if (wantedState == ElementStatus.UNKNOWN) {
						    int wantStatus = Int32.Parse(result[i, ACTUATOR_WANTSTATE - 1].Data.ToString());
						    if (Enum.IsDefined(typeof(ElementStatus), wantStatus)){
							    wantedState = (ElementStatus)wantStatus;
						    } else {
						      wantedState = ElementStatus.UNKNOWN;
						    }
					    }

					    // An unknown current state always counts as a mismatch, even when the
					    // wanted state is UNKNOWN too.
					    if (currStatus != wantedState || currStatus == ElementStatus.UNKNOWN) {
						    // Records 0 for a mismatch and 1 for a match, under a key built from
						    // the element name.
						    mValues.setValue(theName + " Values:0=Dismatch, 1=Match", 0);
						
						    answer.error = true;
						    answer.message.AppendLine(
							    string.Format(ACTUATOR_MSG,currStatus.ToString(),theName,eType.ToString(),
							    wantedState.ToString()));
					    } else {
						    answer.message.AppendLine("Actuator Element(" + sensorChosen + ") OK, State: " + currStatus.ToString());
                            mValues.setValue(theName + " Values:0=Dismatch, 1=Match", 1);
					    }
				    }
                } catch (Exception e) {
					log4.Error("Sky Control actuator table element " + i, e);
					// Rethrown here and wrapped again by the outer catch, so the caller sees two
					// layers.
					throw new Exception("Could not read actuator element information.", e); 
				}
			}
		} catch (Exception e) {
			log4.Error("Sky Control actuator table ", e);
			throw new Exception("Could not read actuator element information.", e);
		}
		    
		return answer;
    }


    /// <summary>
    /// Returns the name column of every table row in table order; duplicates are kept, and any
    /// unreadable row aborts the whole list.
    /// </summary>
    List<string> getActuatorNames(SNMP snmp, IPAddress targetIP) {
		List<string> answer = new List<string>();
		Variable[,] result = null;

		try {
			result = snmp.getSNMPTable(targetIP, ACTUATOR, "public");
			int rows = result.GetLength(0);

			for (int i = 0; i < rows; i++) {
				try {
					 string theName = result[i, ACTUATOR_NAME - 1].Data.ToString();
		            
					answer.Add(theName);
				} catch (Exception e) {
					log4.Error("Sky Control Actuator getNames " + i, e);
					throw new Exception("Failed to read actuator element information", e);
				}
			}
		} catch (Exception e) {
			log4.Error("Sky Control Actuator getNames", e);
			throw new Exception("Failed to read actuator element information", e);
		}
		return answer;
	}


    /// <summary>
    /// getList() , returns the list of available sensors from the device in JSON format
    /// </summary>
    /// <param name="information">parameters for this current message, it holds some important params
    /// e.g. ip=127.0.0.1, message="getList"</param>
    /// <returns>Return the list of available sensors in JSON format</returns>
    public override string getList(string information) {
        try {
            IPAddress IP = null;
            SNMP snmp;

            try {
	            // SNMP
	            snmp = new SNMP();
			    if (!IPAddress.TryParse(Parameter["ip"].ToString(), out IP)){
				    IP = Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
			    }
			    if (!snmp.isDeviceOnline(IP)) {
				    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
				    return string.Empty;
			    }
            } catch (Exception e) {
                log4.Error("Sky Control Actuator IP Block", e);
				FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline.")); 
                return string.Empty;
            }

		    List<string> names = getActuatorNames(snmp, IP);

	        // Entries are numbered from 1 in table order: names A and B give
	        // keyLabelToJson("A","1") and keyLabelToJson("B","2") joined by a comma. With no names
	        // the result stays "[]", because the trim only runs when something follows the opening
	        // bracket.
	        string json = "["; 
	        int count = 1;
	        foreach (string device in names) {
				json += keyLabelToJson(device, count.ToString()); json += ",";
				count++; 
			}
            if (json.Length > 1) {
                json = json.Substring(0, json.Length - 1); //Remove the last comma
            }
            json += "]";
            return json; 
        } catch (Exception e) {
		    // Wrapped read errors from getActuatorNames carry an inner exception and are logged;
		    // other errors are only reported through the event.
		    if (e.InnerException != null) {
			    log4.Error("Sky Control Actuator getList()", e);
		    }
		    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, e.Message));
            return string.Empty;
        }
    }


    #endregion GenericAgent methods

  
    #region Agent Methods

    /// <summary>
    /// True when either required parameter is empty, which makes action return without doing
    /// anything.
    /// </summary>
    private bool no_arguments() {
        return isParameterEmpty("ip") || isParameterEmpty("sensor");
    }
  
    #endregion Agent methods
  }
  #endregion Agents
}
