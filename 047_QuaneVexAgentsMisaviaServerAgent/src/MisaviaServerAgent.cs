using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.Misavia;
using QuaneVex.Agent;
using QuaneVex.Agent.ContainerLink;


namespace QuaneVex.Agents.MisaviaServerAgent
{
	/// <summary>
	/// The MisaviaServer agent.
	/// </summary>
	[Agent("MisaviaServerAgent", "B6F884D7-2FFC-4D30-B6B9-A9FA8D30272F", false, Author = "Jordan Example",Version = "1.0",  CreateDate = "09.12.2015", Category="Operating System")]
	public class MisaviaServerAgent : GenericAgent
	{
		// logger
		private static readonly ILog log4 = LogManager.GetLogger(typeof(MisaviaServerAgent));
		private MisaviaServerFuncs funcs = new MisaviaServerFuncs();

		/// <summary>
		/// The constructor.
		/// </summary>
		public MisaviaServerAgent()
		{}


		/// <summary>
		/// Execution - takes the inputs from the parameter table and trys to get the state of the
		/// Misavia server.
		/// </summary>
		/// <returns>A result object with the state of the Misavia server.</returns>
		public override Result execute()
		{
			Result result = new Result("main", 101, base.Guid);
			try
			{
				String monitoredObjs = "";
				if (!base.isParameterEmpty("monitoredObjects")) 
				{
					monitoredObjs = base.Parameter["monitoredObjects"];
				} 
				String serNo = "";
				try {
					if (!base.isParameterEmpty("serialNumber"))
					{
						serNo = base.Parameter["serialNumber"];
					}

				}
				catch (Exception)
				{}

				Boolean bookSvc = false;
				try {
					if (!base.isParameterEmpty("useMisaviaService"))
					{
						// An unparsable value throws, and the empty catch leaves bookSvc false.
						bookSvc = Boolean.Parse(base.Parameter["useMisaviaService"]);
					}

				}
				catch (Exception)
				{}

				int serviceWarrDate = 30;
				try {
					if (!base.isParameterEmpty("warrantyDate"))
					{
						// If parsing fails, TryParse sets serviceWarrDate to 0, which switches the
						// warranty check down to INFO only.
						int.TryParse(base.Parameter["warrantyDate"], out serviceWarrDate);
					}

				}
				catch (Exception)
				{}

				result = funcs.getMisaviaServerInfo(monitoredObjs, serNo, bookSvc, serviceWarrDate, base.ContainerLink, result);
			}
			catch (Exception ex) {
				log4.Error ("Misavia Server,execute",ex);
				result.Message = "No Misavia Status information available";
				result.State = ResultState.CRIT;
				result.addValue ("unknownErr", new ResultValue (ResultState.CRIT));
			}

			// Added last so that it carries the final state, including a CRIT set by the catch
			// block.
			result.addValue ("summary", new ResultValue (result.State));
			return result;
		}


		/// <summary>
		/// Returns the monitorable sensors.
		/// </summary>
		/// <param name="information">Not used.</param>
		/// <returns>All sensors in a RemoteData object.</returns>
		public override RemoteData getRemoteData(string information)
		{
			RemoteData data = new RemoteData();

			try
			{
				// Sensors are looked up with the SuperMicro helper against the local SNMP agent.
				Dictionary<String, String> sensors = new SuperMicroHealthAgent.SuperMicroHealthFuncs().getMonitorObjects("127.0.0.1");

				if (sensors.Count == 0)
					data.setError("No sensors found!");
				else{
					foreach (KeyValuePair<String, String> sensor in sensors)
					{
						data.addValue(sensor.Key, sensor.Value);
					}
				}
			}
			catch (Exception)
			{
				data.setError("Could not read Misavia information!");
			}
			return data;
		}

		/// <summary>
		/// Returns the configurations.
		/// </summary>
		/// <returns></returns>
		public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
		{
			List<AgentConfiguration> confis = new List<AgentConfiguration>();
			try {
				// A configuration is offered only on Misavia hardware. If the check throws, the
				// list is returned empty.
				if (MisaviaInformation.isMisaViaServer ()) {
					AgentConfiguration config = new AgentConfiguration (base.AgentType, "Misavia Server Health via SNMP", 50);
					confis.Add (config);
				}
			}
			catch (Exception ex)
			{
				log4.Debug ("Misavia SNMP, isInstallable", ex);
			}
			return confis;
		}
	}

	class MisaviaServerFuncs
	{

		// logger
		private static readonly ILog log4 = LogManager.GetLogger(typeof(MisaviaServerAgent));

		private MisaviaInformation blueData = null;


		/// <summary>
		/// -1 means not yet checked, 1 means a Misavia system, 0 means not a Misavia system.
		/// </summary>
		private int isMisaVia = -1;


		/// <summary>
		/// Gets the misavia server info with the default warranty setting.
		/// </summary>
		public Result getMisaviaServerInfo(String monitoredObjsRaw, String serialNumber, Boolean useMisaviaService, IContainerLink link,  Result result)
		{
			return getMisaviaServerInfo (monitoredObjsRaw, serialNumber, useMisaviaService, 30,link, result);
		}

		/// <summary>
		/// Gets the misavia server info.
		/// </summary>
		/// <param name="monitoredObjsRaw">Monitored objects raw.</param>
		/// <param name="serialNumber">Serial number.</param>
		/// <param name="useMisaviaService">If set to <c>true</c> use misavia service.</param>
		/// <param name="warrantyDate">Warranty date.</param>
		/// <param name="result">Result.</param>
		public Result getMisaviaServerInfo(String monitoredObjsRaw, String serialNumber, Boolean useMisaviaService,int warrantyDate, IContainerLink link,  Result result)
		{
			StringBuilder builder = new StringBuilder ();
			// An entered serial number is kept only if it has exactly seven digits; anything else
			// is treated as empty.
			if (!checkSerialValidation (serialNumber)) {
				log4.Debug ("No valid serial entered");
				serialNumber = String.Empty;
			}
			builder.AppendLine("Misavia Server Overview");
			builder.AppendLine("------------------------------------");
			try {
				// A serial number read from the machine always takes precedence over the one
				// entered in the parameters.
				String servSerialNumber = MisaviaInformation.getMisaviaSerialNumber();
				if (!String.IsNullOrEmpty(servSerialNumber))	
				{
					serialNumber = servSerialNumber;
				}
				// use the serial number to get misavia data
				try
				{
					if(!String.IsNullOrEmpty(serialNumber))
					{
						if(blueData == null)
						{
							log4.Debug("Blue-SNMP - init misavia data");
							blueData = new MisaviaInformation();
							blueData.loadInformationFromWebInterface(link,serialNumber);
						}
						else if(blueData.Data.TimeStamp<DateTime.Now.AddHours(-72))
						{
							log4.Debug("Blue-SNMP - misavia data too old, re-init");
							blueData.loadInformationFromWebInterface(link,serialNumber);
						}
					}
				}
				catch(Exception)
				{}
				// The hardware check runs only once per MisaviaServerFuncs instance. After that,
				// 1 or 0 sticks even if later web data would change Detected.
				if(isMisaVia.Equals(-1))
				{
					// Either the local hardware check or a detection reported by the web data is
					// enough to count the machine as Misavia.
					if(MisaviaInformation.isMisaViaServer() || (blueData != null && blueData.Detected))
						isMisaVia = 1;
					else isMisaVia = 0;
					
				}
				if(isMisaVia.Equals(0))
				{
					ResultValue value = new ResultValue(ResultState.CRIT);
					result.addValue("blueVerErr",value);
					result.State = ResultState.CRIT;	
					builder.AppendLine("-No Misavia system detected!");
				}

				else if(blueData != null)
				{
					
					// Add driver state information to the result value
					if(blueData.Detected)
					{

						if(!String.IsNullOrEmpty(serialNumber))	{
							ResultValue valueBlueInfo = new ResultValue(ResultState.INFO);
							// Add the serial number to the result
							try{
								builder.AppendLine("--INFO: Serial number is "+serialNumber);
								valueBlueInfo.addValue("serial", serialNumber);
							}
							catch(Exception){}
							// WARRANTY INFO
							Boolean delay = false;
							// Negative once the warranty date has passed. The CRIT cutoff is a
							// fixed 30 days; warrantyDate only decides whether the check runs at
							// all, so any value above zero behaves the same.
							double daysToEnd = Math.Round((blueData.Data.WarrantyDate - DateTime.Now).TotalDays,1);
							if(warrantyDate>0)
							{
								// Example: a warranty ending 12.4 days from now gives daysToEnd
								// 12.4, which is below 30, so the result is CRIT even though the
								// warranty has not yet expired.
								if(daysToEnd<30)
								{
									valueBlueInfo.addValue("warrState", ResultState.CRIT);
									builder.AppendLine("--ERROR: Warranty date expired on "+blueData.Data.WarrantyDate);
									result.State = ResultState.CRIT;
									delay = true;
								}
								else{
									valueBlueInfo.addValue("warrState", ResultState.OK);
									builder.AppendLine("--OK: Warranty date expires on "+blueData.Data.WarrantyDate);

								}
								valueBlueInfo.addValue("warrDate", blueData.Data.WarrantyDate.ToString());
							}
							else{
								valueBlueInfo.addValue("warrState", ResultState.INFO);
								builder.AppendLine("--Info: Warranty date expires on "+blueData.Data.WarrantyDate);
								valueBlueInfo.addValue("warrDate", blueData.Data.WarrantyDate.ToString());
									
							}
							//BOOKED INFO
							if(blueData.Data.BookedService!=useMisaviaService)
							{
								valueBlueInfo.addValue("bookState", ResultState.CRIT);
								builder.AppendLine("--ERROR: Service mismatch!! Please match the Misavia service booked setting.");
								result.State = ResultState.CRIT;
								delay = true;
								if(blueData.Data.BookedService)
								{
									valueBlueInfo.addValue("isBooked", 1);
									builder.AppendLine("------Service is booked on Misavia side.");
								}
								else {
									builder.AppendLine("------Service is not booked on Misavia side.");
								}

							}
							else {
								valueBlueInfo.addValue("bookState",ResultState.OK);
								if(blueData.Data.BookedService){
									valueBlueInfo.addValue("isBooked", 1);
									builder.AppendLine("--OK: Service booked!! ");
								}
								else {
									builder.AppendLine("--OK: Service not booked!! ");
								}
							}
							// TIMESTAMP
							try{
								valueBlueInfo.addValue("timestamp", blueData.Data.TimeStamp.ToString());
							}
							catch(Exception){}

							// Add summary state for the webapp
							if(!delay)
								valueBlueInfo.addValue("summaryState", ResultState.OK);
							else 
								valueBlueInfo.addValue("summaryState", ResultState.CRIT);
							// add values to result
							result.addValue("misaviaSvcInfo", valueBlueInfo);
						}
					}
					else{
						// Web data exists but does not recognise this serial number.
						result.addValue("noValidSerialInfo", new ResultValue());
					}


				//// Validation FAILED since serial number cannot be evaluated
				}
				else if(useMisaviaService)
					{
						// Result in critical
						result.State = ResultState.CRIT;
						result.addValue("serialErr", new ResultValue(ResultState.CRIT));
						builder.AppendLine("--ERROR: No serial number detected. Please enter the serial number manually.");

					}
			} catch (Exception ex) {
				log4.Error ("Misavia wmi ident failed",ex);
				builder.AppendLine("-Verification failed for Misavia system. Please contact support if this problem is not just temporarely.");
				result.State = ResultState.CRIT;
				result.addValue ("unknownVeriErr", new ResultValue (ResultState.CRIT));

			}

			// Only if the result is ok, asking for sensor information
			if(result.State.Equals(ResultState.OK))
			{


				// GET SUPERMICRO SENSORS!
				try
				{
					Result resSm = new Result ("", 1,"");
					resSm = new SuperMicroHealthAgent.SuperMicroHealthFuncs().getSuperMicroHealth("127.0.0.1", "public", monitoredObjsRaw, resSm);
					// build text
					builder.AppendLine();
					builder.AppendLine(resSm.Message);

					// if supermicro sensors are not ok, adjust summary state
					if(!resSm.State.Equals(ResultState.OK))
					{
						// The sensor state replaces the overall state only when it is not OK, so a
						// good sensor reading never clears an earlier state.
						result.State = resSm.State;
					}

					var json = resSm.toJson ();
					// The sensor result is flattened from its JSON form. Each entry under "data"
					// becomes one value named after its category, with its "state" field parsed
					// back into a ResultState.
					foreach (JProperty category in ((JObject)json["data"]).Children()) {
						foreach (JObject parent in (JArray)category.Value) {

							// Enum.Parse throws if the state text is not a ResultState name, and
							// the catch below then turns the whole sensor part into CRIT.
							ResultValue smRes = new ResultValue ((ResultState)Enum.Parse (typeof(ResultState), ((JValue)(parent ["state"])).Value.ToString ()));
							foreach (JProperty parameter in parent.Children()) {

								if(!parameter.Name.Equals("state"))
								{

									if (parameter.Value.Type != JTokenType.Array) {
										// Add general information to the value
										JValue v = (JValue)parameter.Value;
										smRes.addValue (parameter.Name, v.Value.ToString ());
									} else {
										// get arrays with monitored objects
										foreach (JObject monObjs in (JArray)parameter.Value) {
											// Every object in an array is added under the same
											// parameter name.
											smRes.addValue (parameter.Name, monObjs);
										}
									}
								}
							}
							result.addValue (category.Name, smRes);
						}
					}


				}
				catch (Exception ex)
				{
					// whatever happened - create unknown exception result
					log4.Error("Misavia Server funcs, doStuff",ex);
					result.Message = "Unknown error occured while gathering the server health of your Misavia system!";
					result.State = ResultState.CRIT;
					result.addValue ("unknownErr2", new ResultValue (ResultState.CRIT));
				}

			}



			// Replaces any message set in the sensor catch block above, so the text in the output
			// is always the built overview.
			result.Message = builder.ToString ();;
			return result;
		}

		/// <summary>
		/// Checks the serial validation.
		/// </summary>
		/// <returns><c>true</c>, if the serial number consists of seven digits, <c>false</c> otherwise.</returns>
		/// <param name="input">Input.</param>
		public Boolean checkSerialValidation(String input)
		{
			// A null or empty input counts as invalid.
			if (String.IsNullOrEmpty (input)) {
				return false;
			} else if (System.Text.RegularExpressions.Regex.IsMatch(input, @"^\d{7}$")) {
				return true;

			}
			return false;
		}
	}

}
