/*
 * Measures network usage on one XenServer host and reports it as a success or failure event.
 * action opens a XenAPI session and finds the host whose name label matches the "host" parameter.
 * It checks that the host is live, then reads the host's raw metrics XML. It averages each
 * Ethernet or bridge series, records it in mValues, and compares it with a threshold parsed from
 * "maxNetworkUsage". getList uses the same connection parameters to return host choices as JSON,
 * and getConfigurations offers a template only when XenCenter is detected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using XenAPI;
using QuaneVex.DataTypes.Events;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System.Security.Cryptography;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common.DetectFunctions;

namespace QuaneVex.Agents.XenHostNetworkAgent
{
    [AgentAttribute("XenHostNetworkAgent", "C8EEB273-550A-43fd-8088-07BEFFFE8860", true, Author = "Jordan Example", Version = "1.0", CreateDate = "12.08.2011", Category = "Operating System")]
    public class XenHostNetworkAgent : GenericXenServerAgent
    {
        /// <summary>
        /// Built fresh on each action call with the threshold, filled with one value per matching
        /// interface, and attached to the final success or failure event.
        /// </summary>
        MeasurementValues mValues;

        static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(XenHostNetworkAgent));
        public override void action()
        {
            if (no_arguments())
                return;

            XenAPI.Session session = null;

            // A port text that does not parse makes TryParse set port to 0, replacing this default
            // of 80.
            int port = 80;
            int warningThreshhold = 90;
            string warningUnit = "kbps";

            if (!isParameterEmpty("port"))
                Int32.TryParse(Parameter["port"], out port);

            // The setting must look like "number|unit", for example "90|MB". Any unit other than
            // exactly "MB" falls back to kbps. If the number does not parse, the threshold keeps
            // the default of 90.
            if (!isParameterEmpty("maxNetworkUsage") && Parameter["maxNetworkUsage"].Contains("|"))
            {
                string[] splitted = Parameter["maxNetworkUsage"].Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                if (!Int32.TryParse(splitted[0], out warningThreshhold)) warningThreshhold = 90;
                if (splitted[1].Equals("MB"))
                    warningUnit = "mbps";
                else
                    warningUnit = "kbps";
            }

            try
            {
                // Values stored here are the kbps figures computed before any conversion to mbps.
                // A failure here or in createSession ends the run with a failed event carrying the
                // exception message, and no session is destroyed.
                mValues = new MeasurementValues(warningThreshhold, MeasurementUnit.KiloBitsPerSecond);
                session = createSession(Parameter["hostname"], port, Parameter["username"], Parameter["password"]);
            }
            catch (Exception ex)
            {
                log4.Error("XenHostNetwork  session", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, ex.Message));
                return;
            }

            XenAPI.Host server = null;

            try
            {
                // Fetches every host reference, then loads records one at a time until a name
                // label equals the "host" parameter exactly; the first match wins and later hosts
                // are not read.
                List<XenAPI.XenRef<XenAPI.Host>> hosts = XenAPI.Host.get_all(session);

                // An empty host list is reported separately from a list that has no matching name.
                if (hosts.Count == 0)
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "No hosts could be found"));
                    destroySession(session);
                    return;
                }


                foreach (XenAPI.XenRef<XenAPI.Host> target in hosts)
                {
                    XenAPI.Host record = XenAPI.Host.get_record(session, target);
                    if (record.name_label.Equals(Parameter["host"]))
                    {
                        server = record;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("XenHostNetwork getting hosts", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, ex.Message));
                destroySession(session);
                return;
            }

            if (server == null)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Chosen host could not be found"));
                destroySession(session);
                return;
            }

            try
            {
                // Reads the liveness flag through the host's metrics reference; a host that is not
                // live ends the run before any metrics are read.
                if (!XenAPI.Host_metrics.get_live(session, server.metrics.opaque_ref))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Host " + server.name_label + " is not live"));

                    destroySession(session);
                    return;
                }
            }
            catch (Exception ex)
            {
                log4.Error("XenHostNetwork info", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Failed to read live status"));
                destroySession(session);
                return;
            }

            StringBuilder msg = new StringBuilder();
            bool alarm = false;

            try
            {
                // Downloads the host's metrics as raw XML with the same credentials and parses it
                // into a map from metric key to its series of samples.
                string xmlString = getMetricsRawXML(session, server, Parameter["username"], Parameter["password"]);

                Dictionary<string, double[]> metrics = getMetricsFromHost(xmlString);

                foreach (KeyValuePair<string, double[]> metric in metrics)
                {
                    // Only fields 2 and 3 of the split key are used: one must contain the host's
                    // uuid, and the other names the value, such as an interface.
                    string[] data = getInfoFromMetricKeyString(metric.Key);
                    string uuid_dom0 = data[2];
                    string valueName = data[3];

                    if (uuid_dom0.Contains(server.uuid))
                    {
                        int length = 0;
                        // Only values whose name contains "eth" or "xenbr" count as network
                        // interfaces; other metrics of the host are skipped.
                        if (valueName.Contains("eth") || valueName.Contains("xenbr"))
                        {
                            // Averages all samples in the series; an empty series leaves the value
                            // at 0.
                            double value = 0;
                            foreach (double temp in metric.Value)
                            {
                                value += temp;
                                ++length;
                            }

                            if (length != 0)
                                value = value / length;
                            else
                                value = value / 1;

                            // Scales the average down by 1000 and rounds to one decimal before it
                            // is stored, so mValues always receives this figure, never the mbps
                            // one.
                            value = Math.Round(value / 1000, 1);

                            mValues.setValue(valueName, value);

                            string unit = "kbps";
                            // Display conversion only: above 1000 kbps the value becomes mbps. For
                            // example, an average of 2,500,000 gives 2500.0 kbps, stored as such,
                            // then shown as 2.5 mbps.
                            if ((value / 1000) > 1)
                            {
                                value = Math.Round(value / 1000, 1);
                                unit = "mbps";
                            }

                            // When the value and threshold units differ, one side is scaled by
                            // 1000 before comparing. With the default 90 kbps threshold, the 2.5
                            // mbps example becomes 2500, which is above 90, so that interface
                            // raises the alarm.
                            if (unit.Equals(warningUnit))
                            {
                                if (value > warningThreshhold)
                                {
                                    alarm = true;
                                    msg.AppendLine(valueName + " usage is too high : " + value + " " + unit + ", Threshold: " + warningThreshhold + " " + warningUnit);

                                }
                                else
                                    msg.AppendLine(valueName + " usage is OK : " + value + " " + unit + ", Threshold: " + warningThreshhold + " " + warningUnit);

                            }
                            else
                            {
                                if (warningUnit.Equals("kbps"))
                                {
                                    if ((value * 1000) > warningThreshhold)
                                    {
                                        alarm = true;
                                        msg.AppendLine(valueName + " usage is too high : " + value + " " + unit + ", Threshold: " + warningThreshhold + " " + warningUnit);

                                    }
                                    else
                                        msg.AppendLine(valueName + " usage is OK : " + value + " " + unit + ", Threshold: " + warningThreshhold + " " + warningUnit);


                                }
                                else
                                {
                                    // Here the value is still in kbps and the threshold is in
                                    // mbps, so "90|MB" means an alarm above 90000 kbps.
                                    if (value > (warningThreshhold * 1000))
                                    {
                                        alarm = true;
                                        msg.AppendLine(valueName + " usage is too high : " + value + " " + unit + ", Threshold: " + warningThreshhold + " " + warningUnit);

                                    }
                                    else
                                        msg.AppendLine(valueName + " usage is OK : " + value + " " + unit + ", Threshold: " + warningThreshhold + " " + warningUnit);
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading or parsing metrics discards the messages gathered so
                // far and ends the run with a failed event carrying the exception text.
                log4.Error("XenHostNetwork metrics", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, ex.Message));
                destroySession(session);
                return;
            }

            // The session is closed here and on every earlier return after createSession.
            destroySession(session);

            // One interface over its threshold is enough to fail the whole run. The message still
            // lists every interface, both OK and too high, and the measurement values go with
            // either event.
            if (alarm)
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, msg.ToString(), mValues));
            else
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, msg.ToString(), mValues));
        }

        public override string getList(string information)
        {
            // Unlike action, this needs only the connection parameters, not "host", because it is
            // what lists the hosts to choose from.
            if (isParameterEmpty("hostname") || isParameterEmpty("username") || isParameterEmpty("password"))
            {
                // Errors are returned as a one-element JSON array with an empty key and the
                // message as its label, so the caller gets a list in either case.
                return "[" + keyLabelToJson("", "Enter url, username and password first") + "]";
            }

            XenAPI.Session session = null;
            int port = 80;
            if (!isParameterEmpty("port"))
                Int32.TryParse(Parameter["port"], out port);
            try
            {
                // If the session cannot be created, the method returns before the try that has the
                // finally block, so there is no session to destroy.
                session = createSession(Parameter["hostname"], port, Parameter["username"], Parameter["password"]);
            }
            catch (Exception ex)
            {
                log4.Error("XenHostNetwork getList session", ex);
                return "[" + keyLabelToJson("", ex.Message) + "]";
            }

            try
            {
                // The finally block destroys the session after this returns, whether or not
                // getListHost throws.
                string response = getListHost(session);
                return response;
            }
            catch (Exception ex)
            {
                log4.Error("XenHostNetwork getList hosts", ex);
                return "[" + keyLabelToJson("", ex.Message) + "]";
            }
            finally
            {
                destroySession(session);
            }
        }

        public bool no_arguments()
        {
            // True when any of the four parameters needed by action is empty; action then returns
            // without firing any event.
            if (isParameterEmpty("hostname") || isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("host"))
                return true;
            return false;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> templates = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // Without XenCenter detected the list stays empty; a detection error is logged and
                // the empty list is returned instead of throwing.
                if (DetectFunctions.isXenCenterInstalled())
                {
                    QuaneVex.Agent.AgentConfiguration availableHostNetwork = new QuaneVex.Agent.AgentConfiguration(AgentType, "XenCenter Host Network", 5);
                    //XenCenter Host Network
                    templates.Add(availableHostNetwork);
                }
            }
            catch (Exception ex)
            {
                log4.Error("XenCenter Host Network, isInstallable", ex);
            }

            return templates;
        }
    }
}
