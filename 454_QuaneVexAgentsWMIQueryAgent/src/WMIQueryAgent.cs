/*
 * Registers a multi-instance agent that checks the local machine with one WMI query and a
 * condition on one property of the returned rows. execute reads the query, the property name, the
 * condition containing the [v] token, and the optional namespace and custom message parameters
 * from the base Parameter store. It then hands them, together with its Result, to
 * WMIQueryFuncs.getWMIQueryData, which fills in the state, values and message. On the normal and
 * the error path, execute appends a summary value that mirrors the final state. getList separately
 * enumerates the WMI namespaces under root and returns them as a JSON-style array of key/label
 * entries.
 */
using System;
using System.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Events;
using log4net;

namespace QuaneVex.Agents.WMIQueryAgent
{
    /// <summary>
    /// Agent overview, used for registration in the QuaneVex core system.
    /// </summary>
    [Agent("WMIQueryAgent",             //name
        "36F39442-F7EF-4f4e-87BC-9AD8597F0E1F",  //guid
        true,                           //multiple
        Author = "John Sample",         //author
        Version = "1.0",                //version
        CreateDate = "06.10.2008", //date
        Category = "Operating System")] //category
    public class WMIQueryAgent : GenericAgent
    {
        /// <summary>
        /// Static logger shared by every instance of the agent.
        /// </summary>
        private static readonly log4net.ILog log4 = LogManager.GetLogger(typeof(WMIQueryAgent));

        /// <summary>
        /// execute method
        /// runs the configured WMI query and evaluates the configured expression
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // Result keyed "main"; its state is later overwritten by the helper or by the error
            // path below.
            Result result = new Result("main", 1, base.Guid);
            WMIQueryFuncs WMIQueryInst = new WMIQueryFuncs();

            // Query and expression are both required; if either is empty the agent reports Unknown
            // and returns before any WMI call, without adding a summary value.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            //default values
            string wmiMachineName = "localhost";
            // The machine name stays localhost because no parameter sets it, and the namespace
            // defaults to cimv2 unless the optional Namespace parameter is filled.
            string wmiNamespace = "cimv2";
            string wmiParameter = string.Empty;
            string wmiExpression = string.Empty;
            string wmiQuery = string.Empty;

            string successMsg = string.Empty;
            string failMsg = string.Empty;
           
            try
            {
                // If reading any required parameter throws, the outer catch marks the whole result
                // as an initialization error.
                wmiQuery = base.Parameter["WMI Query"];
                wmiParameter = base.Parameter["WMI Parameter"];
                wmiExpression = base.Parameter["WMI Expression"];


                //defaults if needed optional params
                if (!base.isParameterEmpty("Namespace"))
                {
                    wmiNamespace = base.Parameter["Namespace"];
                }
                
                // Custom messages get their own try, so a failure reading them is only logged at
                // debug level and the check still runs with empty messages.
                try
                {
                    //custom error messages for check
                    if (!base.isParameterEmpty("successMsg"))
                    {
                        successMsg = base.Parameter["successMsg"];
                    }
                    if (!base.isParameterEmpty("failMsg"))
                    {
                        failMsg = base.Parameter["failMsg"];
                    }
                }
                catch (Exception ex)
                {
                    //Get Custom Messages not possible
                    log4.Debug("Error while getting customized messages",ex);
                }
                //get query data in detail
                result = WMIQueryInst.getWMIQueryData(wmiMachineName, wmiNamespace, wmiParameter, wmiExpression, wmiQuery, successMsg, failMsg, result);
            }
            catch (Exception ex)
            {
                // Reached by any exception while reading parameters or escaping the helper; the
                // result becomes Error with an unknownInitErr value.
                log4.Error("Could not initialize",ex);
                result.Message = "Could not initialize" + System.Environment.NewLine;
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }

            // Added on both the normal and the error path, carrying whatever final state the
            // result holds.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);
            return result;
        }

        /// <summary>
        /// Function for pre-check of parameter.  
        /// </summary>
        /// <returns></returns>
        public bool no_arguments()
        {
            // True when either required parameter is empty, which makes execute report Unknown.
            if (isParameterEmpty("WMI Query") || isParameterEmpty("WMI Expression"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// getList method
        /// 
        /// </summary>
        public override string getList(string information)
        {
            // The list is built by concatenation: an opening bracket, one key/label entry per
            // namespace each followed by a comma, then the last comma is cut and the bracket
            // closed.
            string result = "[";
            try
            {
                //to get data from subkeys, you have to use special functions
                System.Management.ManagementClass mc = new System.Management.ManagementClass(new System.Management.ManagementScope("root"),
                new System.Management.ManagementPath("__namespace"), null);
                // x numbers the labels from 1, e.g. the third namespace found is labelled
                // "Namespace Nr.3".
                int x = 0;
                foreach (System.Management.ManagementObject mo in mc.GetInstances())
                {
                    result += keyLabelToJson(mo["Name"].ToString(), "Namespace Nr." + (x + 1).ToString());
                    result += ",";
                    x++;
                }
            }
            catch (Exception ex)
            {
                // On any failure while enumerating, an execute-failed event is raised and an empty
                // string is returned instead of a list.
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(7),
                                                                        Guid,
                                                                        ex.Message));
                return string.Empty;
            }
           
           
            result = result.Substring(0, result.Length - 1);//remove last ",";
            result += "]";
            return result;
        }           
    }
}
