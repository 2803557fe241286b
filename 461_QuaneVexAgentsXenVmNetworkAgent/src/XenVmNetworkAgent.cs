/*
 * Checks the network throughput of one named virtual machine on a XenServer host and reports each
 * of its virtual interfaces as OK or too high against a threshold. action reads the parameters and
 * opens a session, then finds the running VM by its name label and maps each of its interfaces to
 * the label of its network. It then reads the host's raw metrics, averages the values for that
 * VM's interfaces and compares them with the threshold. It fires one success or failure event
 * carrying the text report and the measurement values. getList opens its own session to list VMs
 * for selection, and no_arguments guards action against missing connection or VM parameters.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using System;
using System.Collections.Generic;
using System.Text;
using XenAPI;

namespace QuaneVex.Agents.XenVmNetworkAgent
{
    [DataTypes.Agents.AgentAttribute("XenVmNetworkAgent", "4CD4C206-77A8-4d7a-9B86-C9AE4A03B511", true, Author = "Alex Example", Version = "1.0", CreateDate = "13.08.2011", Category = "Operating System")]
    public class XenVmNetworkAgent : QuaneVex.Agent.Generics.GenericXenServerAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(XenVmNetworkAgent));

        /// <summary>
        /// Set when a VM with the requested name label is found; the metrics loop matches metric
        /// keys against its uuid.
        /// </summary>
        private VM chosenVM;
        private MeasurementValues mValues;
        /// <summary>
        /// Maps interface keys such as "vif_0" to the name label of the network that interface is
        /// attached to. It is filled per run and read when metric labels are rewritten.
        /// </summary>
        private Dictionary<string, string> vifNameList = new Dictionary<string, string>();

        public override void action()
        {
            // With missing parameters the method returns without firing any event.
            if (no_arguments())
            {
                return;
            }

            Session session = null;
            int port = 80, maxNetworkUsage = 90;
            string maxNetworkUsageUnit = "kbps";

            if (!isParameterEmpty("port"))
            {
                int.TryParse(Parameter["port"], out port);
            }

            // The threshold parameter is expected as "number|unit". A value without "|" leaves the
            // defaults of 90 kbps.
            if (!isParameterEmpty("maxNetworkUsage") && Parameter["maxNetworkUsage"].Contains("|"))
            {
                string[] pValues = Parameter["maxNetworkUsage"].Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                // If the number does not parse, maxNetworkUsage keeps the default of 90.
                if (!int.TryParse(pValues[0], out maxNetworkUsage)) maxNetworkUsage = 90;
                // The comparison is case-sensitive: only exactly "MB" selects mbps, and any other
                // unit text falls back to kbps.
                if (pValues[1].Equals("MB"))
                {
                    maxNetworkUsageUnit = "mbps";
                }
                else
                {
                    maxNetworkUsageUnit = "kbps";
                }
            }

            try
            {
                // The field persists between runs, so it is cleared first; otherwise the Add calls
                // below would throw on the second run for the same interface keys.
                vifNameList.Clear();
                // The measurement container is created with the parsed threshold and a kbit/s unit
                // before the session opens, so it exists for every later path.
                mValues = new MeasurementValues(maxNetworkUsage, MeasurementUnit.KbitPerSecond);
                session = createSession(Parameter["hostname"], port, Parameter["username"], Parameter["password"]);
            }
            catch (Exception ex)
            {
                log4.Error("XenVmNetwork  session", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, ex.Message));
                return;
            }
            try
            {
                // A null session reports a failure and returns without a destroy call, since there
                // is nothing to close.
                if (session != null)
                {
                    List<XenRef<VM>> vms = VM.get_all(session);
                    if (vms.Count == 0)
                    {
                        FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "No vm could be found"));
                        destroySession(session);
                        return;
                    }

                    foreach (var vm_ref in vms)
                    {
                        VM vm = VM.get_record(session, vm_ref);

                        // Only the first VM whose name label equals the parameter is used, because
                        // of the break below. A matching VM that is not running ends the run with
                        // its power state in the message.
                        if (vm.name_label.Equals(Parameter["chosenVM"]))
                        {
                            if (vm.power_state != vm_power_state.Running)
                            {
                                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "VM " + vm.name_label + " state is : " + vm.power_state.ToString()));
                                destroySession(session);
                                return;
                            }
                            chosenVM = vm;

                            foreach (var vif_ref in chosenVM.VIFs)
                            {
                                VIF vif = VIF.get_record(session, vif_ref);
                                Network network = Network.get_record(session, vif.network);
                                // Each key is "vif_" plus the interface device. A duplicate device
                                // makes Add throw, which the catch below turns into a generic read
                                // failure.
                                vifNameList.Add("vif_" + vif.device, network.name_label);
                            }
                            break;
                        }
                    }
                }
                else
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Could not read host information"));
                    return;
                }
            }
            catch (Exception ex)
            {
                log4.Error("XenVmNetwork vm get", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Failed to read virtual machine information"));
                destroySession(session);
                return;
            }
            // Use the VM record to get the metrics
            StringBuilder sb = new StringBuilder();
            // Set as soon as any interface exceeds the threshold; it decides whether the final
            // event is failure or success.
            bool breakFreeEvent = false;

            try
            {
                // Metrics are read from the host the session is attached to, using the same
                // credentials as the session.
                String xmlMetricsString = getMetricsRawXML(session, Host.get_record(session, session.this_host), Parameter["username"], Parameter["password"]);
                Dictionary<string, double[]> metricsValuesList = getMetricsFromHost(xmlMetricsString);

                foreach (var kvp in metricsValuesList)
                {
                    // Only indices 1 to 3 of the parsed key are used here: unit, uuid and
                    // measurement label.
                    string[] infoStrings = getInfoFromMetricKeyString(kvp.Key);
                    string unit = infoStrings[1];
                    string uuid = infoStrings[2];
                    string measuringLabel = infoStrings[3];

                    if (uuid.Contains(chosenVM.uuid))
                    {
                        int count = 0;

                        // Only metrics whose label contains "vif" are evaluated; other metrics of
                        // the same VM are skipped.
                        if (measuringLabel.Contains("vif"))
                        {
                            // The samples are averaged, divided by 1000 and rounded to one
                            // decimal. For example, samples 2,000,000 and 3,000,000 average
                            // 2,500,000 and become 2500.
                            double result = 0;
                            foreach (double d in kvp.Value)
                            {
                                result += d;
                                ++count;
                            }
                            if (count != 0)
                            {
                                result = result / count;
                            }
                            else
                            {
                                result = result / 1;
                            }
                            result = Math.Round((result / 1000), 1);

                            if (measuringLabel.Contains("_"))
                            {
                                // A label like "vif_0_tx" splits into "vif", "0" and "tx". "vif_0"
                                // is looked up in vifNameList and replaced by that network's label
                                // plus " Send". Any third part other than "tx" gives " Receive".
                                // Labels with no known interface keep their raw text.
                                string[] splitByUnderScore = measuringLabel.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
                                if (splitByUnderScore.Length > 2)
                                {
                                    if (vifNameList.ContainsKey(splitByUnderScore[0] + "_" + splitByUnderScore[1]))
                                    {
                                        vifNameList.TryGetValue(splitByUnderScore[0] + "_" + splitByUnderScore[1], out measuringLabel);
                                        if (splitByUnderScore[2].Equals("tx"))
                                        {
                                            measuringLabel = measuringLabel + " Send";
                                        }
                                        else
                                        {
                                            measuringLabel = measuringLabel + " Receive";
                                        }
                                    }
                                }
                            }

                            // The value stored here is the kbps figure before the mbps scaling
                            // below.
                            mValues.setValue(measuringLabel, result);

                            string mbkb = "kbps";
                            // Values above 1000 kbps are shown in mbps. For example, 2500 becomes
                            // 2.5 mbps.
                            if ((result / 1000) > 1)
                            {
                                result = Math.Round((result / 1000), 1);
                                mbkb = "mbps";
                            }

                            // When display and threshold units match, the numbers compare
                            // directly; otherwise one side is scaled by 1000.
                            if (mbkb.Equals(maxNetworkUsageUnit))
                            {
                                if (result > maxNetworkUsage)
                                {
                                    breakFreeEvent = true;
                                    sb.AppendLine(measuringLabel + " usage is too high : " + result + " " + mbkb + ", Threshold: " + maxNetworkUsage + " " + maxNetworkUsageUnit);
                                }
                                else
                                {
                                    sb.AppendLine(measuringLabel + " usage is OK : " + result + " " + mbkb + ", Threshold: " + maxNetworkUsage + " " + maxNetworkUsageUnit);
                                }
                            }
                            else if (maxNetworkUsageUnit.Equals("kbps"))
                            {
                                // The display is in mbps but the threshold is in kbps. For
                                // example, 2.5 mbps becomes 2500 and is compared with a threshold
                                // of 90.
                                if ((result * 1000) > maxNetworkUsage)
                                {
                                    breakFreeEvent = true;
                                    sb.AppendLine(measuringLabel + " usage is too high : " + result + " " + mbkb + ", Threshold: " + maxNetworkUsage + " " + maxNetworkUsageUnit);
                                }
                                else
                                {
                                    sb.AppendLine(measuringLabel + " usage is OK : " + result + " " + mbkb + ", Threshold: " + maxNetworkUsage + " " + maxNetworkUsageUnit);
                                }
                            }
                            else
                            {
                                // The display is in kbps but the threshold is in mbps, so the
                                // threshold is multiplied by 1000. For example, 10 mbps becomes
                                // 10000 kbps.
                                if (result > (maxNetworkUsage * 1000))
                                {
                                    breakFreeEvent = true;
                                    sb.AppendLine(measuringLabel + " usage is too high : " + result + " " + mbkb + ", Threshold: " + maxNetworkUsage + " " + maxNetworkUsageUnit);
                                }
                                else
                                {
                                    sb.AppendLine(measuringLabel + " usage is OK : " + result + " " + mbkb + ", Threshold: " + maxNetworkUsage + " " + maxNetworkUsageUnit);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("XenHostNetwork metrics", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, ex.Message));
                destroySession(session);
                return;
            }

            // An empty report means no interface metric matched the chosen VM's uuid, so no
            // measurement was produced.
            if (sb.ToString().Equals(string.Empty))
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "To view network data for this vm, XenTools must be installed and the time synchronized"));
                destroySession(session);
                return;
            }

            // Disconnect
            destroySession(session);

            // A failure event still carries the full report and the measured values, like a
            // success event does.
            if (breakFreeEvent)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, sb.ToString(), mValues));
            }
            else
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, sb.ToString(), mValues));
            }
        }

        /// <summary>
        /// Returns a JSON array for a selection list. Errors are returned as a single entry with an
        /// empty key and the message, instead of being thrown.
        /// </summary>
        public override string getList(string information)
        {
            if (isParameterEmpty("hostname") || isParameterEmpty("username") || isParameterEmpty("password"))
            {
                return "[" + keyLabelToJson("", "Enter url, username and password first") + "]";
            }

            Session session = null;
            int port = 80;

            // Port defaults to 80, the same as in action.
            if (!isParameterEmpty("port"))
            {
                int.TryParse(Parameter["port"], out port);
            }

            try
            {
                session = createSession(Parameter["hostname"], port, Parameter["username"], Parameter["password"]);
            }
            catch (Exception ex)
            {
                log4.Error("XenVmNetwork getList session", ex);
                return "[" + keyLabelToJson("", ex.Message) + "]";
            }

            try
            {
                // The VM list is built by getListVM from this session. The finally block below
                // closes the session on both success and error.
                return getListVM(session);
            }
            catch (Exception ex)
            {
                log4.Error("XenVmNetwork getting hosts and vms", ex);
                return "[" + keyLabelToJson("", ex.Message) + "]";
            }
            finally
            {
                destroySession(session);
            }
        }

        /// <summary>
        /// Returns true when any of hostname, username, password or chosenVM is empty. Port and
        /// threshold are optional.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("hostname") || isParameterEmpty("username")
                || isParameterEmpty("password") || isParameterEmpty("chosenVM"))
            {
                return true;
            }
            return false;
        }
    }
}
