/*
 * Carries one agent's outcome: a StringBuilder message to append to, measurement values that start
 * as null, an error flag that starts false, and a Hashtable for extra keyed data, all replaceable
 * through setters.
 */
using System.Text;
using QuaneVex.DataTypes.Agents;
using System.Collections;

namespace QuaneVex.DataTypes
{
	public class AgentResult
	{
		StringBuilder message;
		MeasurementValues mValues;
		bool isError;
		Hashtable data;

		public AgentResult ()
		{
			message = new StringBuilder ();
			mValues = null;
			isError = false;
			data = new Hashtable ();
		}

		#region GIS
		public StringBuilder Message {
			get {
				return this.message;
			}
			set {
				message = value;
			}
		}

		public MeasurementValues MValues {
			get {
				return this.mValues;
			}
			set {
				mValues = value;
			}
		}

		public bool IsError {
			get {
				return this.isError;
			}
			set {
				isError = value;
			}
		}
		#endregion

		#region	GIS
		public Hashtable Data {
			get {
				return this.data;
			}
			set {
				data = value;
			}
		}
		#endregion
	}
}
