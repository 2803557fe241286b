/*
 * Reports whether configured Windows services are in the expected state, and lists the services
 * installed on the machine. `execute` reads optional parameters and falls back to a default when a
 * value is missing or unparsable. It then passes them, with a `SensorDB` keyed by the agent's type
 * name and `Guid`, to `ServiceFuncs.getServiceInformation`. That call fills the shared `Result`,
 * and `execute` then adds a `summary` value carrying the final state. `getRemoteData` works
 * separately: it turns a filtered service list into name/description pairs. `initServiceList`
 * fills the `importantServices` field with fixed service names.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text;

using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

using QuaneVex.Agent.Generics;

using QuaneVex.Agents.Helpers.OCC;

using log4net;
using System.ComponentModel;
using Newtonsoft.Json;
using QuaneVex.Agents.Helpers.Sensor;

namespace QuaneVex.Agents.ServiceAgent
{
    /// <summary>
    /// Attribute metadata about the agent for its host. No code here reads these values.
    /// </summary>
    [QuaneVex.DataTypes.Agents.Agent("ServiceAgent", "29A00608-872E-43f2-B8E6-9EF7C0448768", true, Author = "Alex Example",
                                                                              Version = "1.0",
                                                                              CreateDate = "01.07.2008",
                                                                              Category = "Operating System"
                                      )]
    public class ServiceAgent : GenericAgent
    {
        /// <summary>
        /// One logger shared by every instance of the agent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ServiceAgent));

        /// <summary>
        /// Holds the lowercase service names appended by `initServiceList`. Nothing else here reads
        /// or writes it.
        /// </summary>
        List<String> importantServices = new List<String>();

        /// <summary>
        /// One `ServiceFuncs` per agent instance, used by `execute`. `getRemoteData` creates its
        /// own local instance instead.
        /// </summary>
        ServiceFuncs funcs = new ServiceFuncs();

        public ServiceAgent() : base()
        {
            
        }

        /// <summary>
        /// Execute agent
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            // Every later path either mutates this object or has it returned from
            // `getServiceInformation`, so values added here survive to the end.
            Result result = new Result("main", 101, base.Guid);
            StringBuilder msg = new StringBuilder();

            // Without a `service` parameter the method returns at once with state `Unknown`, and
            // no `summary` value is added.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                // Zero means the retry loop in `getServiceInformation` runs no passes, so no
                // restart is attempted unless `retryCount` is supplied.
                int retryCount = 0;
                // Any value other than exactly `negative` is treated as a list of services that
                // must be checked directly.
                string serviceMode = "positive";

                // The database key pair (type name, `Guid`) scopes the stored restart history to
                // this agent instance.
                SensorDB db = new SensorDB(this.GetType().Name, base.Guid);
                bool revertCheck = false;
                bool isVirtual = false;
                bool restartSvc = false;
                string filter = String.Empty;
                   
                try
                {
                    // `TryParse` leaves `revertCheck` false for text it cannot parse. The catch
                    // covers failures of the parameter lookup itself.
                    if (base.isParameterEmpty("revertedCheck") == false)
                        Boolean.TryParse(Parameter["revertedCheck"], out revertCheck);
                }
                catch (Exception e)
                {
                }

                try
                {
                    // An empty filter stays `String.Empty`. In negative mode, `notNegativServices`
                    // matches nothing with it, so no services are checked.
                    if (base.isParameterEmpty("serviceFilter") == false)
                        filter = Parameter["serviceFilter"];
                }
                catch (Exception ec)
                {
                   
                }

                try
                {
                    if (base.isParameterEmpty("serviceMode") == false)
                        serviceMode = Parameter["serviceMode"];
                }
                catch (Exception ed)
                {
                   
                }

                try
                {
                    // `Int32.Parse` throws on text such as `abc`. The empty catch then leaves
                    // `retryCount` at 0.
                    if (base.isParameterEmpty("retryCount") == false)
                        retryCount = Int32.Parse(Parameter["retryCount"]);
                }
                catch (Exception ee)
                {
                    
                }

                // test for input parameter restartService
                try
                {
                    // Supplying `restartService` at all, even as `false`, sets `isVirtual`. The
                    // restart section of the result is then always emitted.
                    if (base.isParameterEmpty("restartService") == false)
                    {
                        Boolean.TryParse(Parameter["restartService"], out restartSvc);
                        isVirtual = true;
                    }
                }
                catch (Exception ef)
                {
                   
                }

                String serviceList = Parameter["service"];

                
                // `getServiceInformation` mutates and returns the same `Result` it receives. It
                // catches its own failures, so this outer catch only sees errors from the steps
                // above.
                result = funcs.getServiceInformation(serviceList, revertCheck, isVirtual, restartSvc, filter, serviceMode, retryCount, db, result);
            }
            catch (Exception e)
            {
                // Failures during setup mark the whole result as `Error` under `unknownInitErr`.
                log4.Error("Service Agent, main", e);

                result.State = ResultState.Error;
                ResultValue rv = new ResultValue(ResultState.Error);
                result.addValue("unknownInitErr", rv);

                msg.AppendLine("No service information available");
            }

            // The summary mirrors whatever state the result ended with, on both the success and
            // the error path.
            ResultValue retval = new ResultValue(result.State);
            result.addValue("summary", retval);

            log4.Debug("result json " + result);

            return result;
        }

        /// <summary>
        /// Each call appends the full list again. Calling it twice leaves every name in the list
        /// twice.
        /// </summary>
        private void initServiceList()
        {
            log4.Debug("initServiceList start");

            importantServices.Add("antiviruskit client");
            importantServices.Add("avkproxy");
            importantServices.Add("antivirscheduler");
            importantServices.Add("antivirservice");
            importantServices.Add("avwupsrv");
            importantServices.Add("antivirmailservice");
            importantServices.Add("avast! web scanner");
            importantServices.Add("aswupdsv");
            importantServices.Add("avast! mail scanner");
            importantServices.Add("avast! antivirus");
            importantServices.Add("norton antivirus server");
            importantServices.Add("navapsvc");
            importantServices.Add("savscan");
            importantServices.Add("nscservice");
            importantServices.Add("liveupdate notice ex");
            importantServices.Add("ispwdsvc");
            importantServices.Add("symappcore");
            importantServices.Add("cltnetcnservice");
            importantServices.Add("ccpwdsvc");
            importantServices.Add("symwsc");
            importantServices.Add("spbbcsvc");
            importantServices.Add("eraserutildrvi7");
            importantServices.Add("fsdfwd");
            importantServices.Add("fsaa");
            importantServices.Add("fsma");
            importantServices.Add("f-secure gatekeeper handler starter");
            importantServices.Add("bdss");
            importantServices.Add("livesrv");
            importantServices.Add("vsserv");
            importantServices.Add("xcomm");
            importantServices.Add("mcshield");
            importantServices.Add("mcupdmgr.exe");
            importantServices.Add("mcvsrte");
            importantServices.Add("msk80service");
            importantServices.Add("mpfservice");
            importantServices.Add("mps9");
            importantServices.Add("mcsysmon");
            importantServices.Add("mcpromgr");
            importantServices.Add("mcods");
            importantServices.Add("mcafee hackerwatch service");
            importantServices.Add("emproxy");
            importantServices.Add("mcafee antispyware service");
            importantServices.Add("ntrtscan");
            importantServices.Add("tmlisten");
            importantServices.Add("ofcpfwsvc");
            importantServices.Add("kavsvc");
            importantServices.Add("klim5");
            importantServices.Add("avp");
            importantServices.Add("swprv");

            // AVG
            importantServices.Add("avg anti-spyware guard");
            importantServices.Add("avgascln");
            importantServices.Add("avgems");

            // Sophos
            importantServices.Add("sophos agent");
            importantServices.Add("sophos message router");
            importantServices.Add("pavprsrv");
            importantServices.Add("pavfnsvr");
            importantServices.Add("pnmsrv");
            importantServices.Add("pmshellsrv");
            importantServices.Add("pavsrv");

            // Backup
            importantServices.Add("aawservice");

            // GhostServices
            importantServices.Add("ghoststartservice");
            importantServices.Add("norton ghost");
            importantServices.Add("ngclient");
            importantServices.Add("acrsch2svc");
            importantServices.Add("ms backup agent");


            log4.Debug("initServiceList end");
        }

        /// <summary>
        /// Return installed services
        /// </summary>
        /// <param name="information"></param>
        /// <returns></returns>
        public override RemoteData getRemoteData(String information)
        {
            RemoteData data = new RemoteData();
            // This local instance hides the `funcs` field within this method.
            ServiceFuncs funcs = new ServiceFuncs();

            // An empty filter is treated by `GetFilteredServiceList` the same as `all`.
            string filter = String.Empty;
            // test for input parameter serviceFilter
            try
            {
                if (base.isParameterEmpty("serviceFilter") == false)
                    filter = Parameter["serviceFilter"];
            }
            catch (Exception e)
            {
                // If reading the parameter throws, the listing falls back to every installed
                // service.
                filter = "all";
            }

            try
            {
                // Each controller is closed right after its name, display name and status are
                // read. For example, `Spooler` becomes the value `Print Spooler (Running)`.
                foreach (ServiceController sc in funcs.GetFilteredServiceList(filter))
                {
                    data.addValue(sc.ServiceName, sc.DisplayName + " (" + sc.Status.ToString() + ")");
                    sc.Close();
                }
            }
            catch (Exception e)
            {
                log4.Error("ServiceAgent getRemoteData failed", e);
                // Entries added before the failure stay in `data` alongside the error.
                data.setError("Failed to read installed services");
            }

            return data;
        }

        /// <summary>
        /// True when the `service` parameter is empty. `execute` then returns `Unknown` without
        /// touching any service.
        /// </summary>
        public Boolean no_arguments()
        {
            if (base.isParameterEmpty("service"))
                return true;

            return false;
        }

        /// <summary>
        /// Agent Configuration
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            // The agent exposes no configurations. Callers get an empty list, never null.
            return new List<AgentConfiguration>();
        }
    }
}
