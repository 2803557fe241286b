/*
 * Checks a mail server's health through its admin JSON-RPC API and, on request, reports which of
 * its services are running. execute reads the connection parameters and the optional thresholds,
 * applying defaults, and hands them with its Result to funcs.getKerioConnectInfo. getRemoteData
 * logs in with the same parameters, lists the services, then logs out. getConfigurations offers a
 * single configuration only when the local Windows service named by KerioConnectFuncs.SERVICE can
 * be queried. All methods share one KerioConnectFuncs instance.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.KerioConnectHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent("KerioConnectHealthAgent", "5BF5B41B-1E07-42CB-997E-560EF8F8277E", true, Author = "Alex Example", Version = "1.0.0.000", CreateDate = "08.06.2015", Category = "Email")]
    public class KerioConnectHealthAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(KerioConnectHealthAgent));
        private KerioConnectFuncs funcs = new KerioConnectFuncs();

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            QuaneVex.DataTypes.Agents.Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, this.Guid);
            // Without host, username and password no check runs: the result comes back as
            // PendingError with no summary value.
            if (this.no_arguments())
            {
                result.State = QuaneVex.DataTypes.Agents.ResultState.PendingError;
                return result;
            }
            try
            {
                string hostname = this.Parameter["host"];
                string username = this.Parameter["username"];
                string password = this.Parameter["password"];
                // These defaults apply when an optional parameter is missing or empty.
                int port = 4040;
                int maxload = 90;
                int expSSL = 30;
                string reportLevel = "warning";
                string services = string.Empty;
                int minAlertsTillErr = 1;
                int maxAlertTimeHours = 2;

                // int.TryParse writes 0 when parsing fails, so a non-numeric value gives 0 rather
                // than the default. For example, port "abc" yields port 0, not 4040.
                if (!this.isParameterEmpty("port"))
                {
                    int.TryParse(this.Parameter["port"], out port);
                }
                if (!this.isParameterEmpty("maxLoad"))
                {
                    int.TryParse(this.Parameter["maxLoad"], out maxload);
                }
                if (!this.isParameterEmpty("maxDaysBeforeExpiration"))
                {
                    int.TryParse(this.Parameter["maxDaysBeforeExpiration"], out expSSL);
                }
                if (!this.isParameterEmpty("reportLevel"))
                {
                    reportLevel = this.Parameter["reportLevel"];
                }
                if (!this.isParameterEmpty("services"))
                {
                    services = this.Parameter["services"];
                }
                if (!this.isParameterEmpty("minAlertsTillErr"))
                {
                    int.TryParse(this.Parameter["minAlertsTillErr"], out minAlertsTillErr);
                }
                if (!this.isParameterEmpty("maxAlertTimeHours"))
                {
                    int.TryParse(this.Parameter["maxAlertTimeHours"], out maxAlertTimeHours);
                }

                // The Result created above goes in and the returned one replaces it, so the check
                // decides the final State and Message.
                result = funcs.getKerioConnectInfo(hostname, port, username, password, expSSL, maxload, reportLevel, services, minAlertsTillErr, maxAlertTimeHours, result);
            }
            catch (Exception e)
            {
                // Any exception while reading parameters or running the check marks the whole
                // result Error and adds an unknownInitErr value.
                log4.Error("Kerio Connect, execute", e);
                result.Message = "Unknown error occured while initalising our Kerio Connect check!";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // The summary value copies the final State on both the success and the catch path. The
            // early return above skips it.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public Boolean no_arguments()
        {
            // True when any of the three required parameters is empty. Both execute and
            // getRemoteData use it as their guard.
            return this.isParameterEmpty("host") || this.isParameterEmpty("username") || this.isParameterEmpty("password");
        }

        // How we respond to the remote function call
        public override QuaneVex.DataTypes.Agents.RemoteData getRemoteData(string information)
        {
            QuaneVex.DataTypes.Agents.RemoteData remoteData = new QuaneVex.DataTypes.Agents.RemoteData();
            try
            {
                if (this.no_arguments())
                {
                    remoteData.setError("Please fill out all arguments first");
                    return remoteData;
                }
                string hostname = this.Parameter["host"];
                string username = this.Parameter["username"];
                string password = this.Parameter["password"];
                int port = 4040;

                if (!this.isParameterEmpty("port"))
                {
                    int.TryParse(this.Parameter["port"], out port);
                }

                // The Result passed to doLogin is discarded, so nothing it records reaches
                // remoteData. Only an exception stops the listing.
                funcs.doLogin(hostname, port, username, password, new QuaneVex.DataTypes.Agents.Result(String.Empty, 1, string.Empty));
                Dictionary<string, KerioService> services = funcs.getServices(hostname, port, new List<string>());
                if (services.Count == 0)
                {
                    remoteData.setError("No services found!");
                }
                else
                {
                    // Each service key maps to "Running" or "Not running" according to IsRunning.
                    foreach (KeyValuePair<string, KerioService> service in services)
                    {
                        if (service.Value.IsRunning)
                        {
                            remoteData.addValue(service.Key, "Running");
                        }
                        else
                        {
                            remoteData.addValue(service.Key, "Not running");
                        }
                    }
                }
                // Logout is reached only when nothing above throws. After an exception, the
                // session is not logged out here.
                funcs.doLogout(hostname, port);
            }
            catch (Exception e)
            {
                log4.Error("Kerio Connect, getRemoteData", e);
                remoteData.setError("Could not get services");
            }

            return remoteData;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            try
            {
                ServiceController controller = new ServiceController(KerioConnectFuncs.SERVICE);
                if (controller != null)
                {
                    // Reading Status throws when the service does not exist, so the catch below
                    // leaves the list empty. That is why the value is read even though it is
                    // unused.
                    ServiceControllerStatus status = controller.Status;


                    var conf = new AgentConfiguration(this.AgentType, "Kerio Connect Health", 30);

                    configurations.Add(conf);

                }
            }
            catch (Exception e)
            {
                log4.Debug("Kerio Connect, Health, isInstallable", e);
            }

            return configurations;
        }
    }
}
