/*
 * Checks the CPU and load-average metrics of one named virtual machine on a Xen host against a
 * maximum percentage. action() opens a session, looks the VM up by name label, fetches the host's
 * raw metrics, parses them into series keyed by metric name, and averages every CPU or
 * load-average series owned by that VM. Each averaged sensor adds a line to a report and a value
 * to mValues, and the run ends with one success or failure event carrying both. getList opens its
 * own short session to return a JSON list of VMs, and no_arguments gates action on the required
 * parameters.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using System;
using System.Collections.Generic;
using System.Text;
using XenAPI;

namespace QuaneVex.Agents.XenVmCPUAgent
{
    [Agent("XenVmCPUAgent", "0AC7F081-BEBB-4817-BC1A-0F4C7462D1EE", true, Author = "Alex Example", Version = "1.0", CreateDate = "13.08.2011", Category = "Operating System")]
    public class XenVmCPUAgent : GenericXenServerAgent
    {
        /// <summary>
        /// The logger is named after the declaring type found through reflection, and each catch
        /// block in this class writes its exception here before reporting.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // The action method is the heart of a agent. Write your logic in here.
        // Use the Parameter-Property to access the configured parameters for this agent
        private VM chosenVM;
        /// <summary>
        /// Built in action() with maxLoad as its limit, filled with one raw percentage per matching
        /// sensor, and attached to the final success or failure event.
        /// </summary>
        private MeasurementValues mValues;

        public override void action()
        {
            // When a required parameter is empty, action() returns without firing any event at
            // all.
            if (no_arguments()) { return; }

            Session sess = null;
            int port = 80;
            int maxLoad = 90;
            // The port is 80 when the parameter is empty.
            if (!isParameterEmpty("port")) Int32.TryParse(Parameter["port"], out port);
            // If TryParse fails, maxLoad keeps the default of 90.
            if (!isParameterEmpty("maxLoad") && !Int32.TryParse(Parameter["maxLoad"], out maxLoad)) maxLoad = 90;
            try
            {
                mValues = new MeasurementValues(maxLoad, MeasurementUnit.Percent);
                // A failure here leaves no session to destroy, so this catch only logs and
                // reports.
                sess = createSession(
                    Parameter["hostname"], port,
                    Parameter["username"], Parameter["password"]);
            }
            catch (Exception e1)
            {
                log4.Error("XenVmCPU  session", e1);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, e1.Message));
                return;
            }

            //get VM
            try
            {
                if (sess == null)
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Could not read host information"));
                    return;
                }
                // All VM references are listed first, then each record is fetched one call at a
                // time while searching.
                List<XenRef<VM>> vms = VM.get_all(sess);
                if (vms.Count == 0)
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "No vm could be found"));
                    destroySession(sess);
                    return;
                }
                foreach (XenRef<VM> vmRef in vms)
                {
                    VM vm = VM.get_record(sess, vmRef);
                    // Matching is by exact name label, and the first VM with that label decides
                    // the outcome: if it is not running, the run fails at once.
                    if (vm.name_label.Equals(Parameter["chosenVM"]))
                    {
                        if (!(vm.power_state == vm_power_state.Running))
                        {
                            FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "VM " + vm.name_label + " state is : " + vm.power_state.ToString()));
                            destroySession(sess);
                            return;
                        }
                        else
                        {
                            this.chosenVM = vm;
                            break;
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                log4.Error("XenVmCPU vm get", e1);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Failed to read virtual machine information"));
                destroySession(sess);
                return;
            }

            // Reached when no VM's label equalled the chosenVM parameter.
            if (chosenVM == null)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Chosen vm could not be found"));
                destroySession(sess);
                return;
            }

            StringBuilder infomsg = new StringBuilder();
            bool failed = false;
            try
            {
                //Get Metrics
                string xmlRPC =
                    getMetricsRawXML(
                        sess,
                        Host.get_record(sess,sess.this_host),
                        Parameter["username"], Parameter["password"]);
                // Each key is split by getInfoFromMetricKeyString; element 2 is tested for the
                // VM's uuid and element 3 names the metric type.
                Dictionary<string, double[]> dictionary =
                    getMetricsFromHost(xmlRPC);
                //filter Metric values
                foreach (KeyValuePair<string, double[]> keyValuePair in dictionary)
                {
                    string[] info = getInfoFromMetricKeyString(keyValuePair.Key);
                    string owner = info[1], own = info[2], valType = info[3];

                    // This is a substring test, so any key whose owner part contains the uuid
                    // counts.
                    if (own.Contains(chosenVM.uuid))
                    {
                        int index = 0;
                        // Only metric types containing "cpu" or "loadavg" are reported, while
                        // every other metric of the VM is ignored.
                        if (valType.Contains("cpu") || valType.Contains("loadavg"))
                        {
                            double d = 0.0;
                            foreach (double num in keyValuePair.Value)
                            {
                                d += num;
                                index++;
                            }
                            // An empty series leaves d at 0, so it reports 0 %.
                            if (index != 0) d /= index;
                            else d /= 1;
                            // A fraction becomes a percentage: samples 0.25 and 0.35 average to
                            // 0.30, giving 30. mValues receives this unclamped value, so an
                            // average of 1.2 stores 120 while the message shows 100.
                            d *= 100;
                            mValues.setValue(valType, d);
                            if (d > 100) d = 100;
                            d = Math.Round(d, 0);
                            // The test is strict: with maxLoad 90, a rounded 90 % is OK and 91 %
                            // fails.
                            if (d > maxLoad)
                            {
                                failed = true;
                                infomsg.AppendLine("Sensor: " + valType + " load is too high, " + d + " %");
                            }
                            else
                            {
                                infomsg.AppendLine("Sensor: " + valType + " load is OK, " + d + " %");
                            }
                        }
                    }
                }
            }      
                catch (Exception e1)
                {
                    log4.Error("XenVmCPU metrics", e1);
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, e1.Message));
                    destroySession(sess);
                    return;
                }

                // An empty report means no CPU or load-average series matched the VM.
                if (infomsg.ToString().Equals(""))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "To view cpu data for this vm, XenTools must be installed and the time synchronized"));
                    destroySession(sess);
                    return;
                }
                // The session is destroyed here and before each earlier return after it was created.
                destroySession(sess);
                // One sensor over the limit fails the whole run, and both outcomes carry the full
                // report and mValues.
                if (failed)
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, infomsg.ToString(), mValues));
                else
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, infomsg.ToString(),mValues));
            
        }

        /// <summary>
        /// Returns a JSON array string; each error becomes a single entry with an empty key and the
        /// message as its label.
        /// </summary>
        public override string getList(string information)
        {
            if (isParameterEmpty("hostname") || isParameterEmpty("username")
                || isParameterEmpty("password"))
            {
                return "[" + keyLabelToJson("", "Enter url, username and password first")
                    + "]";
            }
            Session sess = null;
            int port = 80;
            if (!isParameterEmpty("port")) Int32.TryParse(Parameter["port"], out port);
            try
            {
                sess = createSession(
                    Parameter["hostname"], port,
                    Parameter["username"], Parameter["password"]);
            }
            catch (Exception e1)
            {
                log4.Error("XenVmCPU getList session", e1);
                return "[" + keyLabelToJson("", e1.Message) + "]";
            }
            try
            {
                // The finally block destroys the session whether getListVM returns or throws.
                return getListVM(sess);
            }
            catch (Exception e1)
            {
                log4.Error("XenVmCPU getting hosts and vms", e1);
                return "[" + keyLabelToJson("", e1.Message) + "]";
            }
            finally
            {
                destroySession(sess);
            }
        }

        /// <summary>
        /// True when any of hostname, username, password or chosenVM is empty; getList checks only
        /// the first three.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("hostname") || isParameterEmpty("username")
                || isParameterEmpty("password") || isParameterEmpty("chosenVM"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
