/*
 * Agent entry point that reads its settings and hands the work to one AcronisVirtualFuncs
 * instance. execute chooses between the requirement report and the full backup check, and adds a
 * 'summary' value with the final state on either path. getRemoteData runs only the VM listing and
 * returns each VM name with its backup state.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agent;

namespace QuaneVex.Agents.AcronisVirtualHostAgent
{
    [AgentAttribute("AcronisVirtualHostAgent", "2C254061-5CE1-4886-AAE6-D7D055BE18C2", true, 
        Author = "Alex Example", Version = "1.0.511.0", CreateDate = "23.09.2016", Category="backup")]
    public class AcronisVirtualHostAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AcronisVirtualHostAgent));

        /// <summary>
        /// Shared by execute and getRemoteData; it holds no fields, so nothing carries over between
        /// calls.
        /// </summary>
        private AcronisVirtualFuncs funcs = new AcronisVirtualFuncs();

        /// <summary>
        /// Any exception that escapes the chosen path replaces the message with a generic error and
        /// sets Critical. The 'summary' value is added after the try in every case, so it mirrors
        /// the final result.State.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            try
            {
                // Both 'vms' and 'useAMS' must be set for the real check; otherwise only the
                // requirement report is produced.
                if (no_arguments())
                {
                    result = funcs.checkRequirements(result);
                }
                else
                {
                    bool useAMS = false;
                    string username = string.Empty, password = string.Empty, host = string.Empty;

                    if (!isParameterEmpty("useAMS"))
                    {
                        // TryParse leaves useAMS false for any value other than "true" or "false"
                        // in any casing, so a bad setting just means the --service=ams option is
                        // not passed.
                        Boolean.TryParse(Parameter["useAMS"], out useAMS);
                    }

                    // 'vms' is read without an emptiness check because no_arguments has already
                    // made sure it is set.
                    string vms = Parameter["vms"];

                    if (!isParameterEmpty("host"))
                    {
                        host = Parameter["host"];
                    }
                    if (!isParameterEmpty("username"))
                    {
                        username = Parameter["username"];
                    }
                    if (!isParameterEmpty("password"))
                    {
                        password = Parameter["password"];
                    }

                    bool ignoreWarnings = false;
                    try
                    {
                        // Boolean.Parse throws on an invalid value, and the empty catch keeps
                        // ignoreWarnings false in that case.
                        if (!isParameterEmpty("ignoreWarnings"))
                        {
                            ignoreWarnings = Boolean.Parse(Parameter["ignoreWarnings"]);
                        }
                    }catch(Exception) { } //do nothing

                    result = funcs.getAcronisVirtualBackupInfo(vms, useAMS, host, username, password, ignoreWarnings, result);
                }
            }
            catch (Exception e0)
            {
                log4.Debug("Acronis Virtual Host, action", e0);
                result.Message = "An unknown error occured during the initialisation of our Acronis Backup Virtual Host check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// True when either required setting is empty; execute then reports requirements instead of
        /// running the check.
        /// </summary>
        public bool no_arguments()
        {
            return isParameterEmpty("vms") || isParameterEmpty("useAMS");
        }

        /// <summary>
        /// getRemoteData requires only 'useAMS'; 'vms' is not needed to list the VMs.
        /// </summary>
        public bool no_arguments_list()
        {
            return isParameterEmpty("useAMS");
        }

        /// <summary>
        /// Returns the reported VMs as pairs of name and backup state, or sets an error when
        /// 'useAMS' is empty, the CLI is missing, or no VM is listed.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData rd = new RemoteData();
            try
            {
                if (no_arguments_list())
                {
                    rd.setError("Not all required parameters are entered!");
                }
                else
                {
                    string cliPath = funcs.getCLIPath();
                    if (String.IsNullOrEmpty(cliPath))
                    {
                        rd.setError("No Acronis installation found!");
                    }
                    else
                    {
                        //retrieve all other values from parameters
                        string username = string.Empty, password = string.Empty, host = string.Empty;

                        if (!isParameterEmpty("host"))
                        {
                            host = Parameter["host"];
                        }
                        if (!isParameterEmpty("username"))
                        {
                            username = Parameter["username"];
                        }
                        if (!isParameterEmpty("password"))
                        {
                            password = Parameter["password"];
                        }
                        bool useAMS = false;
                        if (!isParameterEmpty("useAMS"))
                        {
                            Boolean.TryParse(Parameter["useAMS"], out useAMS);
                        }
                        List<VMData> vms = funcs.getVMs(cliPath, useAMS, host, username, password);
                        if (vms.Count == 0)
                        {
                            rd.setError("No vms found!");
                        }
                        else
                        {
                            foreach (VMData vm in vms)
                            {
                                try
                                {
                                    // An ArgumentException from addValue is dropped, so one
                                    // failing name does not stop the remaining VMs from being
                                    // added.
                                    rd.addValue(vm.Name, vm.BackupState);
                                }
                                catch (ArgumentException) { }
                            }
                        }
                    }
                }
            }
            catch (Exception e0)
            {
                rd.setError(e0.Message);
            }

            return rd;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            
            return base.getConfigurations();
        }
    }
}
