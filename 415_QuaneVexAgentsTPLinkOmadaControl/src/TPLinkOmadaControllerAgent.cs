/*
 * Runs a health check against a controller reached by ip and port with client credentials, and
 * supplies site and device lists for setting the check up. execute reads six required parameters
 * plus the optional ignoredDevices and passes them, with the Result, to the shared
 * OmadaControllerFuncs helper, which writes its findings into that result. A summary value then
 * mirrors the final state. getRemoteData answers "sites" and "devices" lookups. Devices need a
 * site, so sites are queried first. getConfigurations proposes a preset configuration only when
 * the controller is detected on this machine.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.TPLinkOmadaControllerAgent
{
    [AgentAttribute("TPLinkOmadaControllerAgent", "1113E638-779E-4D59-ACB8-517798373C2B", true, Author = "Alex Example", Version = "1.0", CreateDate = "02.09.2024", Category = "Network")]
    public class TPLinkOmadaControllerAgent : GenericAgent
    {
        /// <summary>
        /// One static logger shared by every instance of the agent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TPLinkOmadaControllerAgent));

        /// <summary>
        /// A single helper instance per agent, used by execute, getRemoteData and
        /// getConfigurations.
        /// </summary>
        private OmadaControllerFuncs funcs = new OmadaControllerFuncs();

        public override Result execute()

		{
			Result result = new Result("main", 100, this.Guid);

			// If any required parameter is empty, the check is marked Skipped and returns before
			// the summary value is added.
			if (this.no_arguments())
			{
				result.State = ResultState.Skipped;
				return result;
			}
			try
			{
				string omadaID = this.Parameter["omadaID"];
				string clientID = this.Parameter["clientID"];
				string clientSecret = this.Parameter["clientSecret"];
				string ip = this.Parameter["ip"];
				string port = this.Parameter["port"];
				string site = this.Parameter["site"];

				// ignoredDevices is optional, and an empty string is passed to the helper when it
				// is not set.
				string ignoredDevices = string.Empty;
                if (!this.isParameterEmpty("ignoredDevices"))
				{
					ignoredDevices = this.Parameter["ignoredDevices"];
				}

                // The result is passed in, so the helper records state and values on it directly
                // instead of returning them.
                this.funcs.getOmadaControllerStatus(ip, port, clientID, clientSecret, omadaID, site, ignoredDevices, result);
			}
			catch (Exception x)
			{
				// Any exception from reading parameters or from the helper ends as Critical with a
				// fixed message and an unknownInitErr value. The exception detail goes only to the
				// error log.
				result.State = ResultState.Critical;
                log4.Error("TP Link Omada execute failure", x);
				result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
				result.Message = "--An unknown error occured during the initialisation of our TP-Link Omada Controller check";
			}
			// This is reached on both the normal and the exception path, so summary carries
			// whatever state the result holds at this point.
			result.addValue("summary", new ResultValue(result.State));
			return result;
		}

        public bool no_arguments()
        {
            // True when any one of the six parameters, including site, is empty.
            return this.isParameterEmpty("clientID") || this.isParameterEmpty("clientSecret") || this.isParameterEmpty("port") || this.isParameterEmpty("omadaID") || this.isParameterEmpty("ip") || this.isParameterEmpty("site");
        }

        public bool no_arguments_list()
        {
            // The same check without site, because listing sites has to work before a site has
            // been chosen.
            return this.isParameterEmpty("clientID") || this.isParameterEmpty("clientSecret") || this.isParameterEmpty("port") || this.isParameterEmpty("omadaID") || this.isParameterEmpty("ip");
        }

        /// <summary>
        /// information selects the list: "sites" gives site Id to Name, and "devices" gives device
        /// Mac to Name for the chosen site. Any other value returns the data with nothing added and
        /// no error.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData responseData = new RemoteData();
            try
            {
                if (this.no_arguments_list())
                {
                    responseData.setError("Not all params entered!");
                }
                else
                {
                    string omadaID = this.Parameter["omadaID"];
                    string clientID = this.Parameter["clientID"];
                    string clientSecret = this.Parameter["clientSecret"];
                    string ip = this.Parameter["ip"];
                    string port = this.Parameter["port"];
                    switch (information)
                    {
                        case "devices":
                            if (!this.isParameterEmpty("site"))
                            {
                                string site = this.Parameter["site"];
                                List<Device> devices_ = this.funcs.getAvailableDevices(ip, port, clientID, clientSecret, omadaID, site);
                                // An empty device list is reported as an error rather than as
                                // empty data.
                                if (devices_.Count > 0)
                                {
                                    devices_.ForEach(delegate (Device item)
                                    {
                                        responseData.addValue(item.Mac, item.Name);
                                    });
                                }
                                else
                                {
                                    responseData.setError("No devices found!");
                                }
                            }
                            else
                            {
                                responseData.setError("Please select the site first!");
                            }
                            break;
                        case "sites":
                            List<Site> sites = this.funcs.getAvailableSites(ip, port, clientID, clientSecret, omadaID);
                            // An empty site list is likewise turned into an error message.
                            if (sites.Count > 0)
                            {
                                sites.ForEach(delegate (Site item)
                                {
                                    responseData.addValue(item.Id, item.Name);
                                });
                            }
                            else
                            {
                                responseData.setError("No sites found!");
                            }
                            break;
                    }
                }
            }
            catch (Exception x)
            {
                // Any failure is logged only at debug level, and the caller sees just the fixed
                // error text.
                log4.Debug("TPLink Omada getRemoteData", x);
                responseData.setError("No jobs found!");
            }
            return responseData;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configurations = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // The preset is offered only when the helper reports a local installation. It
                // fills ip and port with localhost and 8043, leaving credentials, omadaID and site
                // for the user.
                if (funcs.isLocallyInstalled())
                {
                    QuaneVex.Agent.AgentConfiguration configuration = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "TP Link Omada Controller Health", 60);
                    configuration.addSetting("ip", "localhost");
                    configuration.addSetting("port", "8043");
                    configurations.Add(configuration);
                }
            }
            catch (Exception x)
            {
                // A failed detection produces an empty list instead of propagating the exception.
                log4.Debug("TPLink Omada, isInstallble", x);
            }
            return configurations;
        }
    }
}
