/*
 * Checks the CPU and load-average readings of one named Xen host against a percentage limit and
 * reports the result through the agent's success or failure events. action reads the connection
 * parameters and opens a session. It finds the host whose name label matches the "host" parameter,
 * confirms the host's metrics are live, then averages each matching metric series and compares it,
 * as a percent, with the limit. Each reading adds one line to the report text, and the percents
 * are kept in mValues, which is rebuilt on every run. getList and getConfigurations support setup:
 * one lists hosts through a short-lived session, the other offers a default configuration.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Common;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.XenHostCPUAgent
{
    using log4net;
    using QuaneVex.DataTypes.Agents;
    using XenAPI;

    [Agent("XenHostCPUAgent", "0A984F7E-9163-433d-8EA1-8A405053642A", true, Author = "Jane Doe",
            Version = "1.0", CreateDate = "12.08.2011", Category = "Operating System")]
    public class XenHostCPUAgent : QuaneVex.Agent.Generics.GenericXenServerAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(XenHostCPUAgent));

        /// <summary>
        /// Rebuilt at the start of each action run with the load limit and PERCENT unit. It
        /// collects one value per matching sensor label and travels with the final event.
        /// </summary>
        private MeasurementValues mValues;

        /// <summary>
        /// Every exit after createSession destroys the session. Every exit after the argument check
        /// fires exactly one failed or success event.
        /// </summary>
        override public void action()
        {
            // Returns silently, with no event, when hostname, username, password or host is empty.
            if (no_arguments())
            {
                return;
            }

            Session session = null;
            int port = 80;
            // This is the load limit in percent, despite its name; it is filled from the "maxLoad"
            // parameter.
            int maxDom0Mem = 90;

            // If the text does not parse, TryParse sets port to zero rather than keeping 80; a
            // maxLoad that does not parse keeps the default of 90.
            if (!isParameterEmpty("port"))
                int.TryParse(Parameter["port"], out port);
            if (!isParameterEmpty("maxLoad"))
                if (!int.TryParse(Parameter["maxLoad"], out maxDom0Mem)) maxDom0Mem = 90;

            try
            {
                // Created before the session, so mValues already exists if createSession throws.
                mValues = new MeasurementValues(maxDom0Mem,MeasurementUnit.PERCENT);
                session = createSession(Parameter["hostname"], port, Parameter["username"], Parameter["password"]);
            }
            catch (Exception e)
            {
                log4.Error("XenHostCPU  session", e);
                FireExecuteFailedEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(0, Guid, e.Message));
                return;
            }

            XenAPI.Host host = null;

            try
            {
                List<XenRef<Host>> hosts = Host.get_all(session);

                if (hosts.Count == 0)
                {
                    FireExecuteFailedEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(0, Guid, "No hosts could be found"));
                    destroySession(session);
                    return;
                }

                // Loops all host and takes the chosen one
                foreach (var _host in hosts)
                {
                    Host h = Host.get_record(session, _host);
                    // Exact, case-sensitive match on the name label; the first matching host wins
                    // and the rest are not fetched.
                    if (h.name_label.Equals(Parameter["host"]))
                    {
                        host = h;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("XenHostCPU getting hosts", ex);
                FireExecuteFailedEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(0, Guid, ex.Message));
                destroySession(session);
                return;
            }
            if (host == null)
            {
                 FireExecuteFailedEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(0, Guid, "Chosen host could not be found"));
                destroySession(session);
                return;
            }

            try
            {
                // The live flag comes from the host's metrics object, looked up by its opaque
                // reference.
                if (!Host_metrics.get_live(session, host.metrics.opaque_ref))
                {
                    FireExecuteFailedEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(0, Guid, "Host " + host.name_label + " is not live"));
                    destroySession(session);
                    return;
                }
            }
            catch (Exception ex)
            {
                log4.Error("XenHostCPU info", ex);
                 FireExecuteFailedEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(0, Guid, "Failed to read live status"));
                destroySession(session);
                return;
            }

            StringBuilder sB = new StringBuilder();
            // Set when any single sensor is above the limit; one bad sensor turns the whole run
            // into a failure event.
            bool fail = false;

            try
            {
                // get raw stuff for host
                string raw = getMetricsRawXML(session, host, Parameter["username"], Parameter["password"]);
                log4.Debug("XEN METRIC RAW: " + raw);

                Dictionary<string, double[]> metrics = getMetricsFromHost(raw);
                foreach (KeyValuePair<string, double[]> entry in metrics)
                {
                    string[] keyLabel = getInfoFromMetricKeyString(entry.Key);

                    // Only positions 2 and 3 of the split key are used, as the object id and the
                    // sensor label.
                    string id = keyLabel[2];
                    string label = keyLabel[3];

                    // Keeps only series whose id contains this host's uuid, so other objects in
                    // the same metrics data are skipped.
                    if (id.Contains(host.uuid))
                    {
                        int count = 0;
                        // Substring match, so any label containing "cpu" or "loadavg" is checked.
                        if (label.Contains("cpu") || label.Contains("loadavg"))
                        {
                            // CPU loading and Xen load

                            double val = 0;
                            foreach (double temp in entry.Value)
                            {
                                val += temp;
                                count++;
                            }
                            // An empty series leaves val at 0, which is reported as 0 % and OK.
                            if (count != 0)
                                val = val / count;
                            else
                                val = val / 1;

                            // Values are treated as fractions: a series of 0.2, 0.4 and 0.6
                            // averages to 0.4 and becomes 40.
                            val = val * 100;
                            // The stored value is taken before clamping and rounding, so mValues
                            // can hold figures above 100 or with decimals.
                            mValues.setValue(label, val);
                            if (val > 100)
                                val = 100;
                            // Clamped to 100, then rounded: 123.7 gives 100, and 89.6 gives 90.
                            val = Math.Round(val, 0);
                            // The comparison is strict, so with the default limit of 90 a rounded
                            // 90 % is still OK and 91 % fails.
                            if (val > maxDom0Mem)
                            {
                                fail = true;
                                sB.AppendLine("Sensor: " + label + " load is too high, " + val + " %");
                            }
                            else
                            {
                                sB.AppendLine("Sensor: " + label + " load is OK, " + val + " %");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("XenHostCPU metrics", ex);
                FireExecuteFailedEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(0, Guid, ex.Message));
                destroySession(session);
                return;
            }

            // The session is destroyed here and on every earlier return after createSession.
            destroySession(session);

            // The report text and mValues go with either event, so callers get every sensor line
            // even on failure.
            if (fail)
            {
                FireExecuteFailedEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(0, Guid, sB.ToString(), mValues));
            }
            else
            {
                FireExecuteSuccessEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(0, Guid, sB.ToString(), mValues));
            }
        }

        /// <summary>
        /// Returns a JSON array string in every case: an entry holding an error message, or
        /// whatever getListHost builds. The information argument is not used.
        /// </summary>
        override public string getList(string information)
        {
            if (isParameterEmpty("hostname") || isParameterEmpty("username") || isParameterEmpty("password"))
            {
                return "[" + keyLabelToJson("", "Enter url, username and password first") + "]";
            }
            else
            {
                Session session = null;
                int port = 80;
                if (!isParameterEmpty("port"))
                    Int32.TryParse(Parameter["port"], out port);

                try
                {
                    session = createSession(Parameter["hostname"], port, Parameter["username"], Parameter["password"]);
                }
                catch (Exception ex)
                {
                    log4.Error("XenHostCPU getList session", ex);
                    // If createSession throws, no session exists, so there is nothing to destroy
                    // on this path.
                    return "[" + keyLabelToJson("", ex.Message) + "]";
                }

                try
                {
                    // get all Hosts in pool
                    return getListHost(session);
                }
                catch (Exception ex)
                {
                    log4.Error("XenHostCPU getList hosts", ex);
                    return "[" + keyLabelToJson("", ex.Message) + "]";
                }
                finally
                {
                    // Runs after the getListHost result or the error text has been computed, so
                    // the session is closed on both paths.
                    destroySession(session);
                }
            }
        }

        /// <summary>
        /// Returns an empty list when XenCenter is not detected or detection throws; the exception
        /// is only logged.
        /// </summary>
        override public List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> agentConfigurations = new List<AgentConfiguration>();

            // Search for installed XenCenter
            try
            {
                if (QuaneVex.Agent.Common.DetectFunctions.DetectFunctions.isXenCenterInstalled())
                {
                    // The 5 is passed as-is to the AgentConfiguration constructor.
                    AgentConfiguration aC = new AgentConfiguration(this.AgentType, "XenCenter Host CPU", 5);
                    agentConfigurations.Add(aC);
                }
            }
            catch (Exception ex)
            {
                log4.Error("XenCenter Host CPU, isInstallable", ex);
            }

            return agentConfigurations;
        }

        /// <summary>
        /// True when any of the four required parameters is empty. Unlike getList, this also
        /// requires "host".
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("hostname") || isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("host"))
            {
                return true;
            }
            return false;
        }

    }
}
