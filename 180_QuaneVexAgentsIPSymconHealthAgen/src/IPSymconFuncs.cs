/*
 * Runs a health check against a home-automation server's JSON-RPC API and writes the outcome into
 * a Result. getIPSymconHealth first probes the API, then reads kernel facts and checks every I/O
 * instance. It then checks the kernel instances chosen in the configuration and, if one of them is
 * named "Util Control", reads the license end date from that instance's first child. getInstances
 * lists the instance IDs of one module type and fetches each instance's details and name. Every
 * remote call goes through executeBasicRequest, which posts one JSON-RPC request with Basic
 * authentication and returns the reply's "result" field as text. A failed check sets the shared
 * result to Danger and appends an ERROR line to a text report that becomes Result.Message.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.IPSymconHealthAgent
{
    public class IPSymconFuncs
    {
        /// <summary>
        /// The logger is keyed to IPSymconHealthAgent's type, so these debug messages appear under
        /// the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(IPSymconHealthAgent));

        //Methods
        private const string IPS_KERNELVERSION = "IPS_GetKernelVersion";
        private const string IPS_KERNELDATE = "IPS_GetKernelDate";
        private const string IPS_KERNELSTARTTIME = "IPS_GetKernelStartTime";
        private const string IPS_KERNELREVISION = "IPS_GetKernelRevision";
        private const string IPS_KERNELRUNLEVEL = "IPS_GetKernelRunlevel";
        private const string IPS_KERNELPLATFORM = "IPS_GetKernelPlatform";
        private const string IPS_GetChildrenIDs = "IPS_GetChildrenIDs";
        private const string IPS_GetName = "IPS_GetName";
        private const string IPS_INSTANCESBYTYPE = "IPS_GetInstanceListByModuleType";
        private const string IPS_GETINSTANCE = "IPS_GetInstance";
        /// <summary>
        /// Reads an integer variable by ID; it is used below to read the license end as a Unix
        /// timestamp.
        /// </summary>
        private const string GET_VALUEINTEGER = "GetValueInteger";


        /// <summary>
        /// Fills and returns the same Result it is given. Its State is only ever set to Danger here
        /// and never back to Success, so one failed check marks the whole run. maxDaysLicense is
        /// the day count below which the license is flagged.
        /// </summary>
        public Result getIPSymconHealth(string host, string username, string password, string selectedKernelInstancesRAW, double maxDaysLicense, Result result)
        {
            // The report is built up across all sections and assigned to result.Message at the
            // end, even when the API probe fails.
            StringBuilder message = new StringBuilder();
            message.AppendLine("IP Symcon Health Overview");
            message.AppendLine("--------------------------------------------");

            // Each entry is later split on "|-|" into an ID and a name, which matches the keys the
            // agent's getRemoteData builds.
            List<string> selectedKernelServices = OCCRemoteListParser.parseRemoteList(selectedKernelInstancesRAW);

            //test api access
            try
            {
                // The returned value is discarded; the call only tests access. A network error, a
                // rejected login or a reply without "result" all land in the catch and mark
                // apiErr.
                this.executeBasicRequest(host, username, password, IPS_KERNELREVISION, new List<string>());
            }
            catch (Exception ex)
            {
                log4.Debug("IPSymcon get KernelData", ex);
                result.State = ResultState.Danger;
                result.addValue("apiErr", new ResultValue(ResultState.Danger));
                message.AppendLine("--ERROR: We could not access API! Please make sure that all the entered data is correct!");
            }
            // The remaining checks run only if the state is still Success after the probe, so an
            // incoming result in any other state also skips them.
            if (result.State == ResultState.Success)
            {
                try
                {
                    ResultValue kernelVal = new ResultValue();

                    string kernelVer = this.executeBasicRequest(host, username, password, IPS_KERNELVERSION, new List<string>());
                    string kernelRevision = this.executeBasicRequest(host, username, password, IPS_KERNELREVISION, new List<string>());
                    if (kernelRevision.Length > 12) { kernelRevision = kernelRevision.Substring(0, 11); }
                    // Kernel date and start time arrive as Unix timestamps in text form; a
                    // non-numeric answer makes long.Parse throw, which the outer catch reports as
                    // unknownErr.
                    DateTime kernelDate = DateTools.UnixTimeStampToDateTime(long.Parse(this.executeBasicRequest(host, username, password, IPS_KERNELDATE, new List<string>())));
                    DateTime kernelStartTime = DateTools.UnixTimeStampToDateTime(long.Parse(this.executeBasicRequest(host, username, password, IPS_KERNELSTARTTIME, new List<string>())));
                    string kernelPlatform = this.executeBasicRequest(host, username, password, IPS_KERNELPLATFORM, new List<string>());

                    message.AppendLine("--Kernel version: " + kernelVer + "." + kernelRevision);
                    message.AppendLine("--Kernel start time:" + kernelStartTime);
                    message.AppendLine("--Kernel date: " + kernelDate);
                    message.AppendLine("--Platform: " + kernelPlatform);

                    kernelVal.addValue("vers", kernelVer + "." + kernelRevision);
                    kernelVal.addValue("startTime", kernelStartTime.ToString());
                    kernelVal.addValue("dateTime", kernelDate.ToString());
                    kernelVal.addValue("platform", kernelPlatform);

                    /*
                     * Kernel Runlevel:  Version 4.3.3985427 & 4.4.4986222
                     * Used for current state of the kernel.
                     * 
                       KR_CREATE 	    10101 	
                       Kernel structures are created

                       KR_INIT 	        10102 	
                       Kernel instances are initialized

                       KR_READY 	    10103 	
                       Kernel is operational

                       KR_UNINIT 	    10104 	
                       Instances are destoyed

                       KR_SHUTDOWN 	    10105 	
                       Kernel structures are destroyed
                    */

                    try
                    {
                        // The numeric answer is cast straight to the enum, so "10103" prints as
                        // KR_READY. A number outside the enum still casts and prints as the bare
                        // number; only a failed call or a non-integer answer reaches the catch.
                        KernelRunLevel lvl = (KernelRunLevel)int.Parse(this.executeBasicRequest(host, username, password, IPS_KERNELRUNLEVEL, new List<string>()));
                        message.AppendLine("--INFO: Kernel run level: " + lvl);
                        kernelVal.addValue("runLvl", lvl.ToString());
                        kernelVal.addValue("runLvlState", ResultState.Info);
                    }
                    catch (Exception)
                    {
                        // Unlike the other kernel reads, a run-level failure marks Danger but lets
                        // the instance checks continue.
                        kernelVal.addValue("runLvl", "Error");
                        kernelVal.addValue("runLvlState", ResultState.Danger);
                        result.State = ResultState.Danger;
                    }

                    // The "kernel" value is added after the run-level step, so it is present
                    // whether or not that step failed.
                    result.addValue("kernel", kernelVal);

                    message.AppendLine("");
                    message.AppendLine("I/O Instance Overview");
                    message.AppendLine("------------------------------------------");

                    // Module type "1" selects I/O instances.
                    Dictionary<string, Instance> instances = this.getInstances(host, username, password, "1"); //io-instances, type 1

                    if (instances.Count == 0)
                    {
                      result.State = ResultState.Danger;
                      result.addValue("noIOinst", new ResultValue(ResultState.Danger));
                      message.AppendLine("--ERROR: no instances found!");
                    }
                    else
                    {
                        List<ResultValue> instanceOverview = new List<ResultValue>();
                        int success = 0; //count working instances
                        foreach (KeyValuePair<string, Instance> instance in instances)
                        {
                            ResultValue instanceVal = null;
                            //check if the instance is working
                            if ((instance.Value.State != "102") && (instance.Value.State != "104"))
                            {
                                // Any state other than 102 or 104 counts as failed and does not
                                // add to success.
                                instanceVal = new ResultValue(ResultState.Danger);
                                result.State = ResultState.Danger;
                                message.AppendLine("--ERROR: ID " + instance.Key + " with name " + instance.Value.Name + " has state " + instance.Value.State);
                            }
                            else //number of successful checks
                            {
                                // States 102 and 104 both count as working, but 104 is reported as
                                // Info rather than Success.
                                success++;
                                if (instance.Value.State == "104")
                                {
                                    instanceVal = new ResultValue(ResultState.Info);
                                }
                                else
                                {
                                    instanceVal = new ResultValue(ResultState.Success);
                                }
                                message.AppendLine("--OK: ID " + instance.Key + " with name " + instance.Value.Name + " has state " + instance.Value.State);
                            }
                            instanceVal.addValue("id", instance.Key);
                            instanceVal.addValue("name", instance.Value.Name);
                            instanceVal.addValue("dispName", instance.Value.DisplayName);
                            instanceVal.addValue("stateStr", instance.Value.State);
                            instanceOverview.Add(instanceVal);
                        }

                        //check if alle of the instances are working!
                        if (instanceOverview.Count > 0)
                        {
                            ResultValue instOVVal = null;
                            // With 5 instances of which 4 are in state 102 or 104, succCnt is 4
                            // and the summary is Danger. The failing instance has already set the
                            // result to Danger inside the loop.
                            if (success != instanceOverview.Count)
                            {
                                result.State = ResultState.Danger;
                                instOVVal = new ResultValue(ResultState.Danger);
                            }
                            else
                            {
                                instOVVal = new ResultValue(ResultState.Success);
                            }

                            instOVVal.addValue("succCnt", success);
                            // Each per-instance value is attached to the summary under the key
                            // "items".
                            instanceOverview.ForEach(item =>
                            {
                                instOVVal.addValue("items", item);
                            });
                            result.addValue("ioInstances", instOVVal);
                        }

                    }


                    /***********************************************************
                     * Kernel Instances
                     * *********************************************************/
                    Instance util_control_instance = null;
                    // When no kernel instances are selected, this section is skipped,
                    // util_control_instance stays null, and the license section is skipped as
                    // well.
                    if (selectedKernelServices.Count > 0)
                    {
                        message.AppendLine("");
                        message.AppendLine("Kernel Instances Overview");


                        // Kernel instances (module type "0") are fetched once and then looked up
                        // by ID for each configured entry.
                        Dictionary<string, Instance> kernelInstances = this.getInstances(host, username, password, "0"); //kernel-instances, type 0

                        if (kernelInstances.Count == 0)
                        {
                            result.State = ResultState.Danger;
                            result.addValue("noKernInst", new ResultValue(ResultState.Danger));
                            message.AppendLine("--ERROR: no instances found!");
                        }
                        else
                        {
                            List<ResultValue> instanceOverview = new List<ResultValue>();
                            int success = 0; //count working instances
                            foreach (string kernelInst in selectedKernelServices)
                            {
                                // An entry without "|-|" makes the [1] index throw, which ends all
                                // remaining checks through the outer catch.
                                string kern_ID = kernelInst.Split(new string[] { "|-|" }, StringSplitOptions.None)[0].Trim();
                                string kern_Name = kernelInst.Split(new string[] { "|-|" }, StringSplitOptions.None)[1].Trim();

                                ResultValue instanceVal = null;
                                //check if instance exists
                                if (kernelInstances.ContainsKey(kern_ID))
                                {
                                    Instance instance = kernelInstances[kern_ID];

                                    // The license check depends on the configured entry's name,
                                    // not on data from the server. getRemoteData stores the module
                                    // name after the separator, so that module name must be
                                    // exactly "Util Control".
                                    if(kern_Name.Trim() == "Util Control")
                                    {
                                        util_control_instance = instance;
                                    }

                                    //check if the instance is working
                                    if ((instance.State != "102") && (instance.State != "104"))
                                    {
                                        instanceVal = new ResultValue(ResultState.Danger);
                                        result.State = ResultState.Danger;
                                        message.AppendLine("--ERROR: ID " + kern_ID + " with name " + kern_Name + " has state " + instance.State);
                                    }
                                    else //number of successful checks
                                    {
                                        success++;
                                        if (instance.State == "104")
                                        {
                                            instanceVal = new ResultValue(ResultState.Info);
                                        }
                                        else
                                        {
                                            instanceVal = new ResultValue(ResultState.Success);
                                        }
                                        message.AppendLine("--OK: ID " + kern_ID + " with name " + kern_Name + " has state " + instance.State);
                                    }
                                    instanceVal.addValue("stateStr", instance.State);
                                    instanceVal.addValue("dispName", instance.DisplayName);
                                }
                                else
                                {
                                    // A configured ID that the server no longer reports counts as
                                    // failed, is flagged notFound, and is not added to success.
                                    instanceVal = new ResultValue(ResultState.Danger);
                                    result.State = ResultState.Danger;
                                    message.AppendLine("--ERROR: ID " + kern_ID + " with name " + kern_Name + " was not found!");
                                    instanceVal.addValue("notFound", 1);
                                }
                                instanceVal.addValue("id", kern_ID);
                                instanceVal.addValue("name", kern_Name);
                                instanceOverview.Add(instanceVal);
                            }

                            //check if alle of the instances are working!
                            if (instanceOverview.Count > 0)
                            {
                                ResultValue instOVVal = null;
                                // The same all-or-nothing rule as for I/O instances applies: any
                                // missing or failing selected instance turns this summary to
                                // Danger.
                                if (success != instanceOverview.Count)
                                {
                                    result.State = ResultState.Danger;
                                    instOVVal = new ResultValue(ResultState.Danger);
                                }
                                else
                                {
                                    instOVVal = new ResultValue(ResultState.Success);
                                }

                                instOVVal.addValue("succCnt", success);
                                instanceOverview.ForEach(item =>
                                {
                                    instOVVal.addValue("items", item);
                                });
                                result.addValue("kernInstances", instOVVal);
                            }
                        }
                    }

                    /***********************************************************
                     * License
                     ***********************************************************/
                    if(util_control_instance != null)
                    {
                        message.AppendLine();
                        message.AppendLine("License Overview");
                        message.AppendLine("--------------------------------------");

                        //read all children, first ist license
                        string licenseChildID = ((JValue)JArray.Parse(this.executeBasicRequest(host, username, password, IPS_GetChildrenIDs, new List<string>() { util_control_instance.Id }))[0]).Value.ToString();
                        // The first child ID of the Util Control instance is taken as the license
                        // variable, and an empty child list makes the index throw. That variable's
                        // integer value is read as the license end as a Unix timestamp.
                        DateTime licenseEnd = DateTools.UnixTimeStampToDateTime(long.Parse(this.executeBasicRequest(host, username, password, GET_VALUEINTEGER, new List<string>() { licenseChildID })));
                        // The remaining time is rounded to one decimal, so a license ending 45.26
                        // days from now gives 45.3. An already expired license gives a negative
                        // value.
                        double daysLeft = Math.Round((licenseEnd - DateTime.Now).TotalDays, 1);
                        ResultValue licenseValue = null;
                        // The comparison is strict: with the default of 30, a value of 29.9 is
                        // Danger and 30.0 is OK, and negative values are always Danger.
                        if (daysLeft < maxDaysLicense)
                        {
                            result.State = ResultState.Danger;
                            licenseValue = new ResultValue(ResultState.Danger);
                            message.AppendLine("--ERROR: License expires in " + daysLeft + " days ( Expires on " + licenseEnd + " )");
                        }
                        else
                        {
                            licenseValue = new ResultValue(ResultState.Success);
                            message.AppendLine("--OK: License expires in " + daysLeft + " days ( Expires on " + licenseEnd + " )");
                        }
                        licenseValue.addValue("daysLeft", daysLeft);
                        licenseValue.addValue("licEnd", licenseEnd.ToString());
                        result.addValue("licInfo", licenseValue);
                    }

                }
                catch (Exception ex)
                {
                    // Any exception here ends all remaining sections, while values already added
                    // to result stay in place.
                    log4.Debug("IPSymcon execution logic", ex);
                    result.State = ResultState.Danger;
                    result.addValue("unknownErr", new ResultValue(ResultState.Danger));
                    message.AppendLine("--ERROR: An unknown error has occured during the execution of our IP Symcon Health check!");
                }

            }

            result.Message = message.ToString();
            return result;
        }


        /**
         * Get all Instance ids listed by type
         * Type: 0 Kernel, 1 IO, 2 Device, 3 Configurator, 4 Splitter, 5 Gateway
         * returns a dictionary of instances by id
         */
        public Dictionary<string, Instance> getInstances(string host, string username, string password, string type)
        {
            // One list call plus two calls per instance are made, so N instances cost 2N+1
            // requests.
            Dictionary<string, Instance> instanceData = new Dictionary<string, Instance>();
            JArray oarr = JArray.Parse(this.executeBasicRequest(host, username, password, IPS_INSTANCESBYTYPE, new List<string>() { type }));
            foreach (JToken t in oarr)
            {
                // Each array element is cast to JValue, and its value is sent unquoted as the
                // single parameter.
                JValue val = (JValue)t;
                string sin = this.executeBasicRequest(host, username, password, IPS_GETINSTANCE, new List<string>() { val.Value.ToString() });
                Instance instance = new Instance();
                // ID, state and module name come from the IPS_GetInstance reply; the display name
                // comes from a separate IPS_GetName call.
                instance.parseJsonData(JObject.Parse(sin));

                string name = this.executeBasicRequest(host, username, password, IPS_GetName, new List<string>() { val.Value.ToString() });
                instance.addDisplayName(name);
                // If an ID appears more than once, the first parsed instance is kept.
                if (!instanceData.ContainsKey(instance.Id))
                {
                    instanceData.Add(instance.Id, instance);
                }
            }
            return instanceData;
        }


        private string executeBasicRequest(string host, string username, string password, string method, List<string> parameters)
        {
            string result = string.Empty;
            string url = string.Format("http://{0}:3777/api/", host);

            //add basic auth header
            string basicAuthData = username + ":" + password;
            // The Basic authentication value is the Base64 encoding of "username:password".
            basicAuthData = Convert.ToBase64String(Encoding.Default.GetBytes(basicAuthData));

            WebRequest request = HttpWebRequest.Create(url);
            request.Headers.Add("Authorization", "Basic " + basicAuthData);

            request.Method = "POST";

            //prepare parameters list
            string paramArr = "[";
            // The parameter strings are inserted as raw JSON, so each one must already be a valid
            // JSON literal: ["1"] becomes [1], a number, and an empty list gives [].
            foreach (string para in parameters)
            {
                paramArr += para + ",";
            }
            // This removes the comma left after the last parameter.
            if (paramArr.EndsWith(","))
            {
                paramArr = paramArr.Substring(0, paramArr.Length - 1);
            }
            paramArr += "]";
            log4.Debug("paramArr: " + paramArr);

            // For example, IPS_GetName with parameter 12345 gives
            // {"jsonrpc":"2.0","method":"IPS_GetName","params":[12345],"id":"null"}.
            string postData = "{\"jsonrpc\":\"2.0\",\"method\":\"" + method + "\",\"params\":" + paramArr + ",\"id\":\"null\"}";
            log4.Debug("postData: " + postData);
            // The body must be written and its stream closed before GetResponse sends the request.
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(postData);
            }

            using (var response = request.GetResponse())
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                string resultRAW = streamReader.ReadToEnd();
                log4.Debug("JSON RAW: " + resultRAW);

                var jResults = JObject.Parse(resultRAW);

                // A reply without "result" makes the indexer return null and ToString throw, so
                // server-side errors reach callers as exceptions.
                result = jResults["result"].ToString();
            }
            return result;
        }
    }
}
