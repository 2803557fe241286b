/*
 * Runs a RAM check for every running process with a configured name and reports the outcome to the
 * agent framework as a Result. The agent's execute reads the process name, the per-process limit,
 * the optional total limit and the existence flag from its parameters, then hands them to
 * RamProcessFunc.getProcessRAM. That method fills the same Result it receives with per-process
 * values, an aggregate value, measurement data and a text report. The agent then adds a "summary"
 * value that mirrors the final state. getRemoteData separately lists all running processes by name
 * and id.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace QuaneVex.Agents.RamProcessAgent
{
    [Agent("RamProcessAgent", "13373607-E08C-4f11-B732-84E6BFD3F44F", false, Author = "Jordan Miller", Version = "1.0", CreateDate = "08.08.2008", Category = "Operating System")]
    public class RamProcessAgent : GenericAgent
    {
        /// <summary>
        /// Shared logger for the agent; every failure here is logged and turned into an error state
        /// rather than rethrown.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(RamProcessAgent));

        private RamProcessFunc funcs = new RamProcessFunc();

        private const Int32 MEGABYTES_TO_BYTES = 1048576;

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 100, Guid);

            // Only "process" and "processSingleSize" are required, so a missing "processAllSize"
            // still lets the check run and is handled later as an empty string.
            if (no_arguments())
            {
                //checks if there are valid arguments
                result.State = ResultState.Unknown;
                return result;
            }

            String name = this.Parameter["process"];
            String procSingleMaxRAM = this.Parameter["processSingleSize"];
            // Defaults to true so configs without the parameter still treat a missing process as
            // an error.
            Boolean procShouldExist = true;
            //we do need to make sure that this param exists, because user might be old agent-module-config file.
            try
            {
                if (!this.isParameterEmpty("checkProcessExists"))
                {
                    // TryParse writes false on text it cannot parse, so a value such as "yes"
                    // turns the existence check off rather than keeping the default.
                    Boolean.TryParse(this.Parameter["checkProcessExists"], out procShouldExist);
                }
            }
            catch { }

            String procAllMaxRAM = this.Parameter["processAllSize"];


            try
            {
                // The same Result is passed in and returned, so values added by getProcessRAM and
                // the state it sets carry through to the summary below.
                result = funcs.getProcessRAM(name, procSingleMaxRAM, procAllMaxRAM, procShouldExist, result);


            }
            catch (Exception err)
            {
                // Reached only if getProcessRAM itself throws, since it catches its own errors
                // internally; any values it had already added stay on the result.
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                log4.Error("RAM Process Agent , init", err);
                result.Message = "Unknown error occured while initializing our RAM process agent check!";
            }
            //instead of building it more template-compatible with our default xml file, we create a new value for it here:
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("result: " + result.ToString());

            return result;
        }

        /// <summary>
        /// Returns the full process list used by getRemoteData.
        /// </summary>
        private Process[] getProcesses()
        {
            Process[] processes = Process.GetProcesses();
            String info = "[";
            foreach (Process proc in processes)
            {
                info += keyLabelToJson(proc.ProcessName, proc.ProcessName);
                info += ",";
            }
            info = info.Substring(0, info.Length - 1);
            info += "]";
            return processes;
        }

        public bool no_arguments()
        {
            if (this.isParameterEmpty("process") || this.isParameterEmpty("processSingleSize"))
            {
                return true;
            }
            return false;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData rd = new RemoteData();

            try
            {
                // Every process name is paired with its PID, so several instances of one program
                // appear as several entries with the same name.
                Process[] processes = getProcesses();
                // An empty process list is reported as an error on the RemoteData instead of
                // returning no values.
                if (processes.Length == 0)
                {
                    rd.setError("No processes found!");
                }
                else
                {
                    foreach (Process proc in processes)
                    {
                        rd.addValue(proc.ProcessName, proc.Id.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                log4.Error("RAM Process remoteData", err);
                rd.setError("Could not get processes");
            }

            return rd;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

    public class RamProcessFunc
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(RamProcessAgent));
        /// <summary>
        /// Builds the RAM verdict for all processes matching processName. Limits may be given
        /// either as a GenericUnit string containing "|" or as a plain integer. Results are written
        /// into the passed-in result, and the text report goes into its Message.
        /// </summary>
        public Result getProcessRAM(String processName, String singProcSizeStr, String singAllProcSizeStr, Boolean checkProcessExists, Result result)
        {

            var sb = new StringBuilder();
            sb.AppendLine("RAM Process Overview");
            sb.AppendLine("------------------------------");

            // Running total of working-set bytes across all matching processes, rebuilt in bytes
            // on each loop pass.
            GenericUnit RAMusage = new GenericUnit(0, MeasurementUnit.Megabyte);
            GenericUnit singProcBufferMax;
            GenericUnit singAllProcBufferMax = new GenericUnit(0, MeasurementUnit.Megabyte);
            Process[] procs = null;
            MeasurementValues measurements = null;

            try
            {
                //checks if value contains | which indicates it is a GenericUnit byte size unit 
                if (singProcSizeStr.Contains("|"))
                {
                    singProcBufferMax = new GenericUnit(singProcSizeStr);
                }
                else
                {
                    // A plain number is taken as bytes here, so "524288000" becomes a
                    // 524288000-byte limit, while the total limit below reads plain numbers as
                    // megabytes.
                    singProcBufferMax = new GenericUnit(Int64.Parse(singProcSizeStr), MeasurementUnit.Byte);
                }
                log4.Debug("Bytes singleProc " + Convert.ToDouble(singProcBufferMax.getAsByte()));
                log4.Debug("Unit: " + singProcBufferMax.Unit);
                // The single-process limit in bytes is the reference value for the measurement
                // set.
                measurements = new MeasurementValues(Convert.ToDouble(singProcBufferMax.getAsByte()), MeasurementUnit.Byte);
                procs = Process.GetProcessesByName(processName);
                // No match adds "noProcFound" as Error and sets the result to Error when the
                // existence check is on. Otherwise it is only Info and the state is left
                // unchanged.
                if (procs.Length == 0)
                {
                    if(checkProcessExists)
                    {
                        log4.Debug("No process with following name found: " + processName);
                        result.addValue("noProcFound", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                    else
                    {
                        log4.Debug("No process with following name found: " + processName);
                        result.addValue("noProcFound", new ResultValue(ResultState.Info));
                    }
                   
                    
                }
                // The per-process checks run only if the state is still Ok and at least one
                // process was found, so an earlier error stops them.
                if (result.State == ResultState.Ok && procs.Length >= 1)
                {
                    //checks if the optional max all RAM usage for all processs param is not empty, in which case takes this into account.
                    if (procs.Length > 1 && !singAllProcSizeStr.Equals(string.Empty))
                    {
                        if (singAllProcSizeStr.Contains("|"))
                        {
                            singAllProcBufferMax = new GenericUnit(singAllProcSizeStr);
                        }
                        else
                        {
                            singAllProcBufferMax = new GenericUnit(Int64.Parse(singAllProcSizeStr), MeasurementUnit.Megabyte);
                        }
                    }
                    else
                    {
                        //default max usage for all processes, unless set in param
                        singAllProcBufferMax = new GenericUnit(20000, singProcBufferMax.Unit);
                    }


                    #region prepare process ResultValue stuff




                    Int32 ramOkCnt = 0;
                    List<ResultValue> rvList = new List<ResultValue>();
                    // Enumerates the matching processes with a second call to GetProcessesByName,
                    // so this list can differ from procs if processes start or exit in between.
                    foreach (Process proc in Process.GetProcessesByName(processName))
                    {
                        ResultValue rv = null;
                        GenericUnit procRAM = new GenericUnit(proc.WorkingSet64, MeasurementUnit.Byte);
                        RAMusage = new GenericUnit(RAMusage.getAsByte() + procRAM.getAsByte(), MeasurementUnit.Byte);

                        log4.Debug("-------ProcBUFFERsize: " + procRAM);

                        //compares bytes, and so we have to use singProcBufferMax.MaxUsage
                        if (procRAM.getAsByte() > singProcBufferMax.getAsByte())
                        {
                            rv = new ResultValue(ResultState.Error);
                            sb.AppendLine("--RAM to high for " + proc.Id + " with " + procRAM);
                        }
                        else
                        {
                            rv = new ResultValue(ResultState.Ok);
                            ramOkCnt++;
                            sb.AppendLine("--RAM is OK for " + proc.Id + " with " + procRAM);
                        }

                        //we do need _PID_ here, else simply measure value name with process name does not work when 2 or more instances...
                        measurements.setValue("RAM Free " + processName + "/" + proc.Id, Convert.ToDouble(procRAM.getAsMByte()));

                        // Each item carries the PID and its working set in megabytes so the
                        // per-instance entries can be told apart.
                        rv.addValue("id", proc.Id);
                        rv.addValue("usage", procRAM.getAsMByte());
                        rvList.Add(rv);
                    }
                    if (rvList.Count > 0)
                    {
                        ResultValue procOOVal = null;
                        // Any single over-limit process fails the aggregate. For example, three
                        // instances with two under the limit give succCnt 2 and an Error state for
                        // the whole result.
                        if (ramOkCnt == rvList.Count)
                        {
                            procOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            procOOVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }


                        procOOVal.addValue("succCnt", ramOkCnt);
                        rvList.ForEach(items => { procOOVal.addValue("items", items); });
                        result.addValue("procList", procOOVal);
                    }

                    #endregion
                    #region prepare process all measurement data




                    //jsut so that we could first simply use bytes so don't have to mix up the sorting and also dashBOARD does not clearly show whether in G or T KB or MB just sets 1024
                    if (singAllProcBufferMax.getAsByte() >= 21474836480000L)
                    {
                        measurements.setValue("RAM USAGE " + processName, Convert.ToDouble(RAMusage.getAsByte()), singAllProcBufferMax.getAsByte());
                    }
                    else
                    {
                        measurements.setValue("RAM USAGE " + processName, Convert.ToDouble(RAMusage.getAsByte()), Convert.ToDouble(singProcBufferMax.getAsByte()));
                    }

                    // The total limit is enforced only for more than one instance, so a lone
                    // process is judged by its single limit alone.
                    if ((procs.Length > 1) && RAMusage.getAsByte() > singAllProcBufferMax.getAsByte())
                    {
                        ResultValue procOverOne = new ResultValue(ResultState.Error);
                        result.State = ResultState.Error;
                        result.addValue("procAllErr", procOverOne);
                        sb.AppendLine("RAM Usage to high for all Processes: " + RAMusage.getAsCustom(singAllProcBufferMax.Unit));
                    }


                    #endregion prepare process all stuff

                }
            }
            catch (Exception err)
            {
                // Parse failures of either limit string land here as well, giving "unknownErr" and
                // an Error state. The report built so far is still written to Message below.
                log4.Debug("Agent Error", err);
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }




            result.Message = sb.ToString();
            try
            {
                // measurements stays null if parsing the single limit threw before it was created,
                // and the assignment is guarded so a failure here only logs and still returns the
                // result.
                result.MeasurementValues = measurements;
            }
            catch (Exception err)
            {
                log4.Debug("Could not set Measurement Values: ", err);
            }

            return result;
        }


    }
}
