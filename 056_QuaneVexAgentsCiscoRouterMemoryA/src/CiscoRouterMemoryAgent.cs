/*
 * Polls a device over SNMP for a memory reading and checks it against a configured threshold.
 * action reads the ip, freeMemory and optional community parameters, then queries one OID, falling
 * back to a second if the first throws. It fires a success event when the reading is at least the
 * threshold and a failure event otherwise. Parse or query errors also fire a failure event and are
 * logged.
 */
using System;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Generics;
using System.Net;
using QuaneVex.DataTypes.Events;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using log4net;

namespace QuaneVex.Agents.CiscoRouterMemoryAgent {
	[Agent("CiscoRouterMemoryAgent", "753EFE4B-8993-43c5-892F-9729452B6B14", true,
	Author = "Jane Doe", Version = "1.0", CreateDate = "18.11.2010", Category = "Network")]
	public class CiscoRouterMemoryAgent : GenericAgent {
		private static readonly ILog log4 = LogManager.GetLogger(typeof(CiscoRouterMemoryAgent));
		private const String CISCO_FREE_MEM = ".1.3.6.1.4.1.9.9.48.1.2.1.2.1";
		private const String MEM_TABLE = ".1.3.6.1.4.1.9.9.48.1.1.1.6.1";

		public override void action() {
			// noArgs returns true when both ip and freeMemory are present; otherwise action
			// returns without firing any event.
			if( !noArgs() )
				return;

			try {
				IPAddress ip = IPAddress.Parse( Parameter["ip"] );
				int freeMemory = int.Parse( Parameter["freeMemory"] );
				String community = "public";

				try {
					// If reading community throws, the default "public" stays in use.
					community = Parameter["community"];
				}
				catch { }

				SNMP snmp = new SNMP();

				int result = 0;
				try {
					result = int.Parse( snmp.getSNMPValue( ip, CISCO_FREE_MEM, community ) );
				}
				catch( Exception ) {
					result = int.Parse( snmp.getSNMPValue( ip, MEM_TABLE, community ) );
				}


				MeasurementValues values = new MeasurementValues( freeMemory, MeasurementUnit.Usage );
				values.setValue( "Memory Load ", result );

				// Example: threshold 1000 with reading 800 fails; reading 1000 or more succeeds.
				if( result < freeMemory ) {
					FireExecuteFailedEvent( this, new ExecuteEventArgs( 0, Guid, "Memory Load too high: " + result, values ) );
					return;
				}

				FireExecuteSuccessEvent( this, new ExecuteEventArgs( 0, Guid, "Memory Load OK : " + result, values ) );
			}
			catch( Exception ex ) {
				// This failure event carries no measurement values.
				FireExecuteFailedEvent( this, new ExecuteEventArgs( 0, Guid, ex.Message ) );
				log4.Error("Cisco Router Memory",ex);
			}
		}

		private bool noArgs() {
			return !isParameterEmpty( "ip" ) && !isParameterEmpty( "freeMemory" );
		}
	}
}
