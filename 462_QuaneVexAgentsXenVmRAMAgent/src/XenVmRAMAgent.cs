/*
 * Checks the memory use of one named virtual machine on a XenServer host and reports it as a
 * percentage against a configurable limit. action opens a session, finds the running VM whose name
 * label equals the chosenVM parameter, then reads the host's raw metrics XML and derives the usage
 * from that VM's memory data sources. Every outcome is reported through a failed or success
 * execute event. getList opens its own session to list VMs for selection. Both paths destroy the
 * session they created before returning, except when session creation itself failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Events;
using log4net;
using log4net.Config;
using XenAPI;
using QuaneVex.DataTypes.Enums;
using System.Xml.Serialization;

namespace QuaneVex.Agents.XenVmRAMAgent
{
    [QuaneVex.DataTypes.Agents.Agent(
        "XenVmRAMAgent",
        "304891A2-F0B7-46a6-8FC2-F464E14AE01E",
        true,
        Author = "Jane Doe",
        Version = "1.0",
        CreateDate = "13.08.2011",
        Category = "Operating System")]
    public class XenVmRAMAgent : QuaneVex.Agent.Generics.GenericXenServerAgent
    {

        private static readonly ILog log4 = LogManager.GetLogger(typeof(XenVmRAMAgent));


        /// <summary>
        /// Reset to null at the start of each VM search and set only to a running VM whose
        /// name_label matches; the metrics loop relies on it being non-null.
        /// </summary>
        XenAPI.VM chosenVM;
        /// <summary>
        /// Recreated on each run with the limit and a percent unit; it carries the "RAM Usage"
        /// value into both the failed and success event arguments.
        /// </summary>
        private MeasurementValues mValues;

        public override void action()
        {
            // Missing hostname, username, password or chosenVM ends the run with no event at all.
            if (no_arguments()){
                return;
            }

            XenAPI.Session session = null;

            // These defaults stay in effect when a parameter is missing. A failed TryParse sets
            // the port to 0 instead; the limit keeps 90.
            int port = 80, maxFreeRamUsage = 90;

            if (!isParameterEmpty("port")) 
                 int.TryParse(Parameter["port"],out port);

            if (!isParameterEmpty("maxFreeRamUsage")) 
                if (!int.TryParse(Parameter["maxFreeRamUsage"], out maxFreeRamUsage)) maxFreeRamUsage = 90;

            try
            {
                mValues = new MeasurementValues(maxFreeRamUsage, MeasurementUnit.Percent);
                session = createSession(Parameter["hostname"], port, Parameter["username"], Parameter["password"]);
                   
            }
            catch (Exception ex)
            {
                log4.Error("XenVmRAM  session", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, ex.Message));
                return;
            }
            try
            {
                // A null session leads to a failed event without destroySession, since there is
                // nothing to destroy.
                if (session != null)
                {
                    List<XenRef<XenAPI.VM>> allVMs = XenAPI.VM.get_all(session);
                    if (allVMs.Count == 0)
                    {
                        FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, "No vm could be found"));
                        destroySession(session);
                        return;
                    }

                    chosenVM = null;

                    foreach (XenAPI.XenRef<XenAPI.VM> vmref in allVMs)
                    {
                        XenAPI.VM vmrecord = XenAPI.VM.get_record(session, vmref);

                        // string.Equals is ordinal and case-sensitive, and the first matching VM
                        // ends the search.
                        if (vmrecord.name_label.Equals(Parameter["chosenVM"]))
                        {
                            // A matching VM that is not running fails the run at once instead of
                            // looking for another VM with the same label.
                            if (vmrecord.power_state != vm_power_state.Running)
                            {
                                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, "VM " + vmrecord.name_label + " state is : " +   vmrecord.power_state));
                                destroySession(session);
                                return;
                            }

                            chosenVM = vmrecord;

                            break;
                        }
                    }

                    if (chosenVM == null)
                    {
                        FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, "No vm could be found"));
                        destroySession(session);
                        return;
                    }
 
                }
                else
                {
                       FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, "Could not read host information"));
                       return;
                }

            }
            catch (Exception ex)
            {
                log4.Error("XenVmRAM vm get", ex);

                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, "Failed to read virtual machine information"));
                destroySession(session);
                return;
            }


             StringBuilder validation = new StringBuilder();
             bool generateMessageEvent = false;
            try
            {
                // Metrics are fetched for the session's own host, so only data sources reported by
                // that host are examined.
                string result = getMetricsRawXML(session, XenAPI.Host.get_record(session, session.this_host), Parameter["username"], Parameter["password"]);

                Dictionary<string, double[]> levels = getMetricsFromHost(result);

                double freeMemory = 0, totalMemory = 0;
                foreach (KeyValuePair<string, double[]> kvp in levels)
                {
                    // Only fields 2 to 4 of the split key are read: the VM identifier part and the
                    // data source name.
                    string[] keyData = getInfoFromMetricKeyString(kvp.Key);
                    string uuldid = keyData[1];
                    string dataVmUuid = keyData[2];
                    string dataSource = keyData[3];
                    // Contains is a substring test, so the key's VM part only has to include the
                    // chosen VM's uuid.
                    if (dataVmUuid.Contains(chosenVM.uuid))
                    {

                        double[] dataValue = kvp.Value;
                        // This test must come before the plain "memory" test, because
                        // "memory_internal_free" also contains "memory" and would otherwise be
                        // taken as the total.
                        if (dataSource.Contains("memory_internal_free"))
                        {

                            // The last element of the sample array is used as the current reading.
                            freeMemory = dataValue[dataValue.Length - 1];
                            totalMemory = totalMemory / 1024 / 1024;
                            freeMemory = freeMemory /1024 ;

                            double usedMemory = totalMemory - freeMemory;

                            // The ratio uses the total recorded by an earlier entry for the same
                            // VM in iteration order. Example: total 2048 and free 512 after
                            // scaling give 100 − 25 = 75 %, which is OK under the default limit of
                            // 90.
                            double ramUsage = 100 - ((freeMemory / totalMemory) * 100);

                            ramUsage = Math.Round(ramUsage,0);

                            mValues.setValue("RAM Usage", ramUsage);

                           // The comparison is strict, so a usage equal to the limit is still
                           // reported as OK.
                           if (ramUsage > maxFreeRamUsage)
                            {

                                generateMessageEvent = true;
                                validation.AppendLine("RAM Usage is too high : " + ramUsage.ToString() + " %" + ", Used Memory : " + Math.Round(usedMemory, 0).ToString() + " MB");

                                break;
                            }
                            else
                                validation.AppendLine ("RAM Usage is OK : " + ramUsage.ToString() + " %" + ", Used Memory : " + Math.Round(usedMemory,0).ToString() + " MB");

                            // Both branches stop the loop after the first free-memory entry, so at
                            // most one line is ever appended.
                            break;
                        }
                        else if (dataSource.Contains("memory"))
                        {
                            // Any other data source containing "memory" overwrites the total, so
                            // the last one seen before the free entry wins.
                            totalMemory = dataValue[dataValue.Length - 1];
                        }


                    }

 
                }

            }
            catch (Exception ex)
            {
                log4.Error("XenVmCPU metrics", ex);

                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, ex.Message));
                destroySession(session);
                return;
            }

            // An empty builder means no free-memory entry was found for the VM, so no usage could
            // be computed.
            if (validation.ToString().Equals(String.Empty))
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, "To view memory data for this vm, XenTools must be installed and the time synchronized" ));
                destroySession(session);
                return;

            }

            // The session is destroyed here and on every earlier return after createSession.
            destroySession(session);


            // An over-limit usage is reported as a failed execution, but it still carries the
            // measured values and the message text.
            if (generateMessageEvent)
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, validation.ToString(), mValues));
            else
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, this.Guid, validation.ToString(), mValues));


        }


        /// <summary>
        /// Returns a JSON array string in every case; on missing credentials or an error, the array
        /// holds one element with an empty key and the message as its label.
        /// </summary>
        public override string getList(string information)
        {

            if (isParameterEmpty("hostname") || isParameterEmpty("username") || isParameterEmpty("password"))
            {
                return "[" + keyLabelToJson("", "Enter url, username and password first")+ "]";
            }
            XenAPI.Session session = null;

            // Same port handling as action: 80 when the parameter is empty, 0 when it does not
            // parse.
            int port = 80;

            if (!isParameterEmpty("port"))
                int.TryParse(Parameter["port"], out port);

            try
            {
                session = createSession(Parameter["hostname"], port, Parameter["username"], Parameter["password"]);
 
            }
            catch (Exception ex)
            {
                log4.Error("XenVmRAM getList session", ex);

                return "[" + keyLabelToJson("", ex.Message) + "]";

            }

            try
            {
               return getListVM(session);



            }
            catch (Exception ex)
            {
                log4.Error("XenVmRAM getting hosts and vms", ex);
                return "[" + keyLabelToJson("", ex.Message) + "]";
                
            }
            finally
            {
                // Runs after both a successful listing and a caught listing error; a failure in
                // createSession returns earlier, so it never reaches this block.
                destroySession(session);
            }

        }




        /// <summary>
        /// Reports true when any of the four parameters action needs is empty; getList checks only
        /// the three connection parameters.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("hostname") || isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("chosenVM")
                )
            {
                return true;
            }
            return false;
        }
    }
}
