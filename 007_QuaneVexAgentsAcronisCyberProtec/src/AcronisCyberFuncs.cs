/*
 * Runs a health check against a cloud backup service's REST API and turns device, alert and
 * agent-update data into a Result with a text report, per-item values and two measurement
 * counters. getAcronisCyberFuncs drives the run. It finds the API location either from the locally
 * installed aakore tool or from a given datacenter URL, obtains a bearer token, and then calls
 * getAcronisDevices, getAlerts and, if asked, getOutdatedDevices. Each of these fetches JSON
 * through executeAcronisGetRequest. All requests read the shared token field, so a login must
 * succeed before any GET call gives data, and every public entry point logs in again when the
 * token is near expiry. Once a step sets the result state to ERROR it stays ERROR, because no step
 * sets it back to OK.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using RestSharp;
using QuaneVex.Agent;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Web;

namespace QuaneVex.Agents.AcronisCyberProtectAgent
{
    /// <summary>
    /// One instance keeps its login token between calls, so an instance reused for repeated checks
    /// logs in again only when the cached token is close to expiry.
    /// </summary>
    public class AcronisCyberFuncs
    {
        /// <summary>
        /// The logger is keyed by the agent type rather than by this class, so every message here
        /// appears under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AcronisCyberProtectAgent));

        /// <summary>
        /// Bearer token used by every GET request of this instance. It is null until the first
        /// login, and it becomes null again after a failed login, because both getLoginToken
        /// overloads return null on any error instead of throwing.
        /// </summary>
        private LoginToken token;

        /// <summary>
        /// A value of -1 for maxDaysWithoutABackup or minCyberFitScore switches that check off. A
        /// jobMode of "positive" makes selectedAgentsRAW the list of the only device names to
        /// check; any other jobMode makes it a list of names to skip. An empty clientID or
        /// clientSecret selects the local-agent path; otherwise datacenter is the API location and
        /// selectedCustomer the tenant. The given result is filled in and returned, and the checks
        /// after login run only while its State is still OK.
        /// </summary>
        public Result getAcronisCyberFuncs(string clientID, string clientSecret, string datacenter, string selectedCustomer, double maxDaysWithoutABackup, string selectedAgentsRAW, string jobMode, String filter, Boolean ignoreWarnings, Int32 minCyberFitScore, Boolean alertOutdatedDevices, Boolean ignoreNotProtectedState, Boolean ignoreStorageWarnings, Result result)
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine("Acronis Cyber Protect Overview");
            strBuilder.AppendLine("-------------------------------------------------");
            // The measurement container is created before any work, so "Protected devices" and
            // "Alerts found" can be set later even after a partial run, and the container exists
            // even when initialisation fails.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.CUSTOM);

            // Both raw settings go through OCCRemoteListParser. Entries of selectedAgents are
            // compared exactly, case included, with device display names and alert resource names;
            // entries of filterList are compared with each resource's lowercased type.
            var selectedAgents = OCCRemoteListParser.parseRemoteList(selectedAgentsRAW);
            var filterList = OCCRemoteListParser.parseRemoteList(filter);

            // A filter containing "none" is expanded with the four default resource types. The
            // "none" entry stays in the list and only matches a resource whose type is literally
            // "none".
            if (filterList.Contains("none"))
            {
                filterList.Add("machine");
                filterList.Add("virtual_machine.mshyperv");
                filterList.Add("virtual_machine.vmwesx");
                filterList.Add("virtual_machine.proxmox");
                
            }



            // endpointRes is null after initialisation only when the aakore query failed or threw.
            // The code below reads it without a null check, which is sound only because that case
            // sets State to ERROR and the checks are then skipped.
            EndpointResourceData endpointRes = null;

            try
            {
                // Local-agent mode gets the API location and the tenant from the installed agent.
                // Client-credential mode fills only ProxyLocation, with datacenter; its TenantID
                // is left unset and is replaced by selectedCustomer further down.
                if (String.IsNullOrEmpty(clientID) || String.IsNullOrEmpty(clientSecret))
                {
                    endpointRes = getEndpointResourceDate();
                }
                else
                {
                    endpointRes = new EndpointResourceData();
                    endpointRes.ProxyLocation = datacenter;

                }
                // getEndpointResourceDate returns null both when aakore is absent and when its
                // output cannot be parsed, so either case is reported as "not installed".
                if (endpointRes == null)
                {
                    result.addValue("notInstalled", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                    strBuilder.AppendLine("---ERROR: Acronis Cyber Protect is not installed ( or missing requirements )");
                }
                else
                {
                    // The cached token is reused unless it expires within three minutes. Example:
                    // at 10:00 a token expiring at 10:02 fails the test, because 10:03 is later
                    // than 10:02, and triggers a new login; a token expiring at 10:05 is reused.
                    Boolean reloadCreds = false;
                    if (token != null)
                    {
                        //Check token expiry date , new login if expir dat is closer than 3 minutes to now
                        DateTime dateToCheck = DateTime.Now.AddMinutes(3);
                        if (dateToCheck.CompareTo(token.ExpiryDate) > 0)
                        {
                            reloadCreds = true;
                        }
                        else
                        {
                            log4.Debug("Using old token... ");
                        }
                    }
                    else
                    {
                        reloadCreds = true;
                    }

                    if (reloadCreds)
                    {
                        try
                        {

                            // The login path follows the same rule as the endpoint choice above:
                            // without both client values the agent's own registration is used,
                            // with both a client-credentials grant against datacenter is used.
                            if (String.IsNullOrEmpty(clientID) || String.IsNullOrEmpty(clientSecret))
                            {
                                token = getLoginToken(endpointRes.ProxyLocation);
                            }
                            else
                            {
                                token = getLoginToken(datacenter, clientID, clientSecret);
                            }
                            
                            // The login helpers catch their own errors and return null, so this
                            // null test is the usual way a failed login shows up here. The catch
                            // below only handles what escapes them.
                            if (token == null)
                            {
                                result.State = ResultState.ERROR;
                                result.addValue("credErr", new ResultValue(ResultState.ERROR));
                                log4.Debug("Login error occured");
                                strBuilder.AppendLine("--ERROR: Login was not possible!");
                            }


                        }
                        catch (Exception ex)
                        {
                            log4.Debug("Login error occured", ex);
                            strBuilder.AppendLine("--ERROR: Login was not possible!");
                            result.State = ResultState.ERROR;
                            result.addValue("credErr", new ResultValue(ResultState.ERROR));
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                log4.Error("Acronis Cyber Protect initialisation logic", ex);
                result.State = ResultState.ERROR;
                strBuilder.AppendLine("--ERROR: An unknown error occured during the initialisation of our Acronis Cyber Protect check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            try
            {

                // The checks run only when nothing above set the state to ERROR. A result that
                // arrives with any state other than OK also skips every check and returns with
                // just the header text.
                if (result.State == ResultState.OK)
                {
                    List<string> foundDevices = new List<string>();
                    string proxydatacenter = endpointRes.ProxyLocation;
                    string proxytenantID = endpointRes.TenantID;
                    // In client-credential mode the datacenter and the selected customer override
                    // the agent-derived location and tenant for the device and alert queries.
                    if (!(String.IsNullOrEmpty(clientID) || String.IsNullOrEmpty(clientSecret)))
                    {
                        proxydatacenter = datacenter;
                        proxytenantID = selectedCustomer;
                    }

                    strBuilder.AppendLine("Device Overview");
                    strBuilder.AppendLine("------------------------------------");
                    
                    // Devices come back keyed by lowercase resource id, already filtered by type
                    // and with their latest alert status attached. Parse or request failures
                    // inside propagate to the catch at the end of this method.
                    Dictionary<String, AcronisDevice> devices = getAcronisDevices(proxydatacenter, proxytenantID, clientID, clientSecret, filterList);

                    List<ResultValue> deviceValues = new List<ResultValue>();
                    int success_count = 0;
                    int total_count = 0;
                    // Upper bound for per-device entries kept in the result values; failing
                    // devices are kept beyond it, see the check at the end of the loop.
                    int MAX_OUTPUT = 50;

                    foreach (KeyValuePair<string, AcronisDevice> child in devices)
                    {
                        AcronisDevice dev = child.Value;
                        var rvalueDev = new ResultValue();
                        Boolean localError = false;

                        // Every device name is recorded before the selection filter runs, so the
                        // closing report can list names that the selection excluded. A name shared
                        // by several devices is stored once.
                        if (!foundDevices.Contains(dev.Name))
                        {
                            foundDevices.Add(dev.Name);
                        }

                        // The selection is applied only when it has entries: positive mode skips
                        // every device not named, any other mode skips every device named. An
                        // empty selection checks all devices.
                        if (selectedAgents.Count > 0)
                        {
                            if (jobMode == "positive")
                            {
                                if (!selectedAgents.Contains(dev.Name))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (selectedAgents.Contains(dev.Name))
                                {
                                    continue;
                                }
                            }
                        }

                        // total_count counts only the devices that passed the selection, and it is
                        // increased before the output cap test below.
                        total_count++;
                        strBuilder.AppendLine("---Check on device " + dev.Name);
                        rvalueDev.addValue("name", dev.Name);

                        // Example: with minCyberFitScore 600, a device scoring 550 fails and marks
                        // the whole result as ERROR, while a score of 600 passes. With -1 the
                        // score is only reported and its state is UNKNOWN.
                        if (minCyberFitScore != -1)
                        {
                            if (dev.CyberFitScore < minCyberFitScore)
                            {
                                strBuilder.AppendLine("--------ERROR: CyberFit-Score is  " + dev.CyberFitScore + " / 850");
                                rvalueDev.addValue("cyberFitState", ResultState.ERROR);
                                result.State = ResultState.ERROR;
                                localError = true;
                            }
                            else
                            {
                                strBuilder.AppendLine("--------OK: CyberFit-Score is  " + dev.CyberFitScore + " / 850");
                                rvalueDev.addValue("cyberFitState", ResultState.OK);
                            }
                        }
                        else
                        {
                            strBuilder.AppendLine("--------INFO: CyberFit-Score is  " + dev.CyberFitScore + " / 850");
                            rvalueDev.addValue("cyberFitState", ResultState.UNKNOWN);
                        }
                        rvalueDev.addValue("cyberFitScore", dev.CyberFitScore);

                        // Devices whose aggregate status is "notProtected" skip the alert-severity
                        // and backup-age checks and are handled by the else branch.
                        if (!(dev.AggregateStatus == "notProtected"))
                        {
                            // The severity comes from the alert status that getAcronisDevices
                            // attached to the device. A warning with ignoreWarnings set is
                            // recorded as UNKNOWN rather than OK and does not fail the device;
                            // Error and Critical always fail it.
                            if (dev.LatestStatus.AlertSeverity != Severity.OK)
                            {
                                if ((dev.LatestStatus.AlertSeverity == Severity.Warning) && ignoreWarnings == true)
                                {
                                    strBuilder.AppendLine("--------INFO: Status is " + dev.LatestStatus.AlertSeverity.ToString());
                                    rvalueDev.addValue("alertState", ResultState.UNKNOWN);
                                }
                                else
                                {
                                    strBuilder.AppendLine("--------ERROR: Status is " + dev.LatestStatus.AlertSeverity.ToString());
                                    result.State = ResultState.ERROR;
                                    localError = true;
                                    rvalueDev.addValue("alertState", ResultState.ERROR);
                                }
                            }
                            else
                            {
                                strBuilder.AppendLine("--------OK: Status is " + dev.LatestStatus.AlertSeverity.ToString());
                                rvalueDev.addValue("alertState", ResultState.OK);
                            }

                            // The display text prefers the alert message with its severity in
                            // brackets. Without a message, a non-OK device shows the alert type
                            // and an OK device shows "OK".
                            if (String.IsNullOrEmpty(dev.LatestStatus.Message))
                            {
                                if (dev.LatestStatus.AlertSeverity != Severity.OK)
                                {
                                    rvalueDev.addValue("alertStateStr", dev.LatestStatus.AlertType);
                                }
                                else
                                {
                                    rvalueDev.addValue("alertStateStr", "OK");
                                }
                            }
                            else
                            {
                                rvalueDev.addValue("alertStateStr", dev.LatestStatus.Message + " ( " + dev.LatestStatus.AlertSeverity.ToString() + " )");
                            }
                        }
                        else
                        {
                            // The report line reads ERROR even when ignoreNotProtectedState is
                            // set. The flag only decides whether alertState, the device and the
                            // overall result become errors.
                            rvalueDev.addValue("alertStateStr", "Not protected");
                            strBuilder.AppendLine("--------ERROR: Status is Not protected");
                            if (ignoreNotProtectedState == true)
                            {
                                rvalueDev.addValue("alertState", ResultState.UNKNOWN);
                            }
                            else
                            {
                                result.State = ResultState.ERROR;
                                localError = true;
                                rvalueDev.addValue("alertState", ResultState.ERROR);
                            }
                        }

                        strBuilder.AppendLine("--------INFO: Current aggregate status is " + dev.AggregateStatus);
                        // The backup age is evaluated only for protected devices; not-protected
                        // devices get an UNKNOWN backup state and no date.
                        if (!(dev.AggregateStatus == "notProtected"))
                        {
                            if (maxDaysWithoutABackup != -1)
                            {
                                // A false return from BackupDate.backupValidForTimeSpan for the
                                // last successful backup and maxDaysWithoutABackup fails this
                                // device and the whole result.
                                if (!BackupDate.backupValidForTimeSpan(dev.BackupData.LastSuccessfullBackup, maxDaysWithoutABackup))
                                {
                                    result.State = ResultState.ERROR;
                                    localError = true;
                                    strBuilder.AppendLine("--------ERROR: Last successful backup is from " + dev.BackupData.LastSuccessfullBackup.ToString());
                                    rvalueDev.addValue("bkupDateState", ResultState.ERROR);
                                }
                                else
                                {
                                    strBuilder.AppendLine("--------OK: Last successful backup is from " + dev.BackupData.LastSuccessfullBackup.ToString());
                                    rvalueDev.addValue("bkupDateState", ResultState.OK);
                                }
                            }
                            else
                            {
                                rvalueDev.addValue("bkupDateState", ResultState.UNKNOWN);
                                strBuilder.AppendLine("--------INFO: Last successful backup is from " + dev.BackupData.LastSuccessfullBackup.ToString());
                            }

                            // DateTime.MinValue is treated as "no backup date known", so the
                            // bkupDate value is left out instead of reporting that placeholder
                            // date.
                            if (dev.BackupData.LastSuccessfullBackup != DateTime.MinValue)
                            {
                                rvalueDev.addValue("bkupDate", dev.BackupData.LastSuccessfullBackup.ToString());
                            }
                        }
                        else
                        {
                            rvalueDev.addValue("bkupDateState", ResultState.UNKNOWN);
                        }

                        if (!String.IsNullOrEmpty(dev.BackupData.AssignedPlan))
                        {
                            rvalueDev.addValue("plan", dev.BackupData.AssignedPlan);
                        }

                        // A device counts as successful only when none of its enabled checks
                        // failed. Ignored warnings, ignored not-protected states and disabled
                        // checks do not count as failures.
                        if (localError == false)
                        {
                            success_count++;
                        }

                        // Because total_count was already increased, devices 1 to 49 are always
                        // kept and from the 50th on only failing ones are kept. Example: 120
                        // devices of which 3 fail after the 49th give 52 entries, while succCnt
                        // and totalCnt still count all 120.
                        if (total_count < MAX_OUTPUT || localError == true)
                        {
                            deviceValues.Add(rvalueDev);
                        }
                    }

                    // The first checked device is always kept, since total_count 1 is below the
                    // cap, so an empty list here means that no device passed the type filter and
                    // the selection.
                    if (deviceValues.Count == 0)
                    {
                        result.addValue("noDev", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                        strBuilder.AppendLine("---ERROR: No devices found! ");
                    }
                    else
                    {
                        ResultValue devOVVal = null;
                        // One failing device turns both the overview entry and the result into
                        // ERROR; the overview then carries the counts and the kept device entries.
                        if (success_count != total_count)
                        {
                            result.State = ResultState.ERROR;
                            devOVVal = new ResultValue(ResultState.ERROR);
                        }
                        else
                        {
                            devOVVal = new ResultValue(ResultState.OK);
                        }

                        devOVVal.addValue("succCnt", success_count);
                        devOVVal.addValue("totalCnt", total_count);
                        deviceValues.ForEach(delegate (ResultValue item)
                        {
                            devOVVal.addValue("items", item);
                        });

                        result.addValue("devInfo", devOVVal);

                    }

                    // "Protected devices" is the number of devices that passed every enabled
                    // check, not the number whose aggregate status is protected.
                    result.MeasurementValues.setValue("Protected devices", success_count);


                    strBuilder.AppendLine();

                    strBuilder.AppendLine("Alert Overview");
                    strBuilder.AppendLine("------------------------------------");

                    //Returns a list with all alerts:
                    List<AcronisAlert> alerts = getAlerts(proxydatacenter, proxytenantID);
                    int errorCount = 0;
                    // errorCount is increased before it is compared with maxErrors, so at most 19
                    // alert entries are kept while totalCnt reports the full count. Example: 25
                    // relevant alerts give 19 items and totalCnt 25.
                    int maxErrors = 20;
                    List<ResultValue> alertValues = new List<ResultValue>();

                    foreach (AcronisAlert alert in alerts)
                    {
                        // With ignoreWarnings set, warnings are dropped here before any other
                        // test; alerts of severity OK are dropped by the else-if.
                        if ((alert.AlertSeverity == Severity.Warning) && ignoreWarnings == true)
                        {
                            //Ignore because is just a warning
                        }
                        else if (alert.AlertSeverity != Severity.OK)
                        {
                            // Alerts of type "ValidationFailed" bypass the selection filter and
                            // are counted whichever device they concern.
                            if (alert.AlertType != "ValidationFailed")
                            {
                                if (selectedAgents.Count > 0)
                                {
                                    if (jobMode == "positive")
                                    {
                                        // In positive mode an alert with an empty resource name is
                                        // kept, because it cannot be matched to a selected name.
                                        // In the other mode only alerts whose resource exactly
                                        // matches a selected name are skipped.
                                        if (!(String.IsNullOrEmpty(alert.Resource)) && !selectedAgents.Contains(alert.Resource))
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        if (selectedAgents.Contains(alert.Resource))
                                        {
                                            continue;
                                        }
                                    }
                                }
                            }

                            // The quota exception matches the alert type case-insensitively and
                            // applies only to warnings. It takes effect only when ignoreWarnings
                            // is off, since otherwise warnings were already dropped above.
                            if (alert.AlertType.ToLower().Contains("storagequota") && (alert.AlertSeverity == Severity.Warning) && ignoreStorageWarnings == true)
                            {
                                log4.Debug("Ignoring Quota warnings");
                            }
                            else
                            {
                                // Every alert that reaches this point counts as a relevant alert
                                // and marks the whole result as ERROR, whether or not it fits
                                // under the entry cap.
                                errorCount++;
                                ResultValue rvalueAlert = new ResultValue(ResultState.ERROR);
                                result.State = ResultState.ERROR;
                                rvalueAlert.addValue("resource", alert.Resource);
                                rvalueAlert.addValue("plan", alert.Plan);
                                rvalueAlert.addValue("sev", alert.AlertSeverity.ToString());
                                rvalueAlert.addValue("date", alert.UpdatedAt.ToString());
                                rvalueAlert.addValue("msg", alert.Message);
                                rvalueAlert.addValue("type", alert.AlertType);
                                rvalueAlert.addValue("kbLink", alert.KbLink);


                                strBuilder.AppendLine("-----Alert for " + alert.Resource + " found from " + alert.UpdatedAt.ToString());
                                strBuilder.AppendLine("-------------Severity: " + alert.AlertSeverity.ToString());
                                strBuilder.AppendLine("-------------Type: " + alert.AlertType);
                                strBuilder.AppendLine("-------------Message: " + alert.Message);
                                strBuilder.AppendLine();

                                if (errorCount < maxErrors)
                                {
                                    alertValues.Add(rvalueAlert);
                                }
                            }
                        }
                    }

                    // noAlerts is added only when no alert survived the filters; otherwise one
                    // "alerts" overview holds the count and the kept entries.
                    if (errorCount == 0)
                    {
                        result.addValue("noAlerts", new ResultValue(ResultState.OK));
                        strBuilder.AppendLine("--OK: No (relevant) alerts found!");
                    }
                    else
                    {
                        ResultValue alertOVVal = null;
                        result.State = ResultState.ERROR;
                        alertOVVal = new ResultValue(ResultState.ERROR);
                        alertOVVal.addValue("totalCnt", errorCount);
                        alertValues.ForEach(delegate (ResultValue item)
                        {
                            alertOVVal.addValue("items", item);
                        });

                        result.addValue("alerts", alertOVVal);
                    }
                    result.MeasurementValues.setValue("Alerts found", errorCount);

                    // In client-credential mode endpointRes.ProxyLocation was set to datacenter,
                    // so both modes query the same location used for the device list. Each
                    // outdated agent becomes its own "updDevices" value and sets ERROR, and this
                    // list has no cap.
                    if (alertOutdatedDevices == true)
                    {
                        strBuilder.AppendLine();
                        strBuilder.AppendLine("Outdated Devices");
                        strBuilder.AppendLine("------------------------------------");

                        List<AcronisUpdateDevice> updateDevices = getOutdatedDevices(endpointRes.ProxyLocation, proxytenantID, clientID, clientSecret);

                        int updErrorCnt = 0;
                        foreach (AcronisUpdateDevice updateDevice in updateDevices)
                        {
                            updErrorCnt++;
                            strBuilder.AppendLine("--ERROR: Device " + updateDevice.Name + " current version is " + updateDevice.VersionCurrent + "( " + updateDevice.VersionAvailable + " )");
                            ResultValue devUpdInfo = new ResultValue(ResultState.ERROR);
                            result.State = ResultState.ERROR;
                            devUpdInfo.addValue("name", updateDevice.Name);
                            devUpdInfo.addValue("updCurr", updateDevice.VersionCurrent);
                            devUpdInfo.addValue("updVers", updateDevice.VersionAvailable);
                            result.addValue("updDevices", devUpdInfo);
                        }

                        if (updErrorCnt == 0)
                        {
                            result.addValue("noUpdDevices", new ResultValue(ResultState.OK));
                            strBuilder.AppendLine("--OK: No outdated devices found!");
                        }
                    }

                    //Check for devices , that are not visible any more or dont have an alert anymore
                    if (selectedAgents.Count > 0)
                    {
                        // Collects the names that the selection excluded, so they can be reported
                        // after the missing-device check.
                        StringBuilder ignoredDevices = new StringBuilder();
                        // In positive mode, the number of checked devices is compared with the
                        // number of selected names. Any difference is reported as a faulty
                        // selection, and only names never seen in the device list are printed as
                        // missing.
                        if ((jobMode == "positive") && (total_count != selectedAgents.Count))
                        {
                            // Example: selection A, B, C with devices named A and B gives 2
                            // checked against 3 selected, so C is printed as missing. With devices
                            // A, A and B for selection A and B, the counts also differ (3 against
                            // 2), and the error is raised with no name printed.
                            result.State = ResultState.ERROR;
                            strBuilder.AppendLine("");
                            strBuilder.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");
                            foreach (var selectedAgent in selectedAgents)
                            {
                                if (!foundDevices.Contains(selectedAgent))
                                {
                                    ResultValue ign = new ResultValue(ResultState.ERROR);
                                    ign.addValue("name", selectedAgent);
                                    result.addValue("missDevInfo", ign);
                                    strBuilder.AppendLine("-----------Device: " + selectedAgent);
                                }
                            }
                        }

                        // The ignored report is built from all seen names: in positive mode those
                        // not selected, in the other mode those selected. Each becomes an UNKNOWN
                        // "ignDevInfo" value.
                        foreach (string foundDevice in foundDevices)
                        {
                            if (((!selectedAgents.Contains(foundDevice)) && jobMode == "positive") || (selectedAgents.Contains(foundDevice) && jobMode != "positive"))
                            {
                                ResultValue igndev = new ResultValue(ResultState.UNKNOWN);
                                igndev.addValue("name", foundDevice);
                                result.addValue("ignDevInfo", igndev);
                                ignoredDevices.AppendLine("-----------Device: " + foundDevice);
                            }
                        }

                        // The ignored-device section is written only when at least one name was
                        // collected.
                        if (!String.IsNullOrEmpty(ignoredDevices.ToString()))
                        {
                            strBuilder.AppendLine();
                            strBuilder.AppendLine("--Info: devices that are ignored due to your selection");
                            strBuilder.AppendLine(ignoredDevices.ToString());
                        }

                    }



                }




            }
            catch (Exception ex)
            {
                // Any exception during the checks ends the run at that point and sets ERROR. This
                // includes an empty response that fails JSON parsing. Sections already appended
                // stay in the report.
                log4.Error("Acronis Cyber Protect execution logic", ex);
                result.State = ResultState.ERROR;
                strBuilder.AppendLine("--ERROR: An unknown error occured during the execution of our Acronis Cyber Protect check");
                result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
            }

            // The report text is assigned on every path, including after initialisation or
            // execution errors.
            result.Message = strBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Pages through the resource list, builds an AcronisDevice for each resource whose type is
        /// in filter and which has a tenant name, then sends one alert-status request for all
        /// collected resource ids and attaches the first status found per resource. The token is
        /// renewed when it expires within a minute. Errors while fetching or parsing propagate to
        /// the caller.
        /// </summary>
        public Dictionary<String, AcronisDevice> getAcronisDevices(String proxyLoc, String tenantID, String clientID, String clientSecret, List<string> filter)
        {
            Dictionary<String, AcronisDevice> deviceList = new Dictionary<String, AcronisDevice>();

            //Check token expiry date , new login if expir dat is closer than a minute to now
            Boolean reloadCreds = false;
            // Renews the token when it is already expired or expires within the next minute; the
            // second comparison alone covers both cases.
            if (token != null)
            {
                DateTime dateToCheck = DateTime.Now;
                if (dateToCheck.CompareTo(token.ExpiryDate) > 0)
                {
                    reloadCreds = true;
                }
                else
                {
                    dateToCheck = DateTime.Now;
                    dateToCheck = dateToCheck.AddMinutes(1);
                    if (dateToCheck.CompareTo(token.ExpiryDate) > 0)
                    {
                        reloadCreds = true;
                    }
                }
            }
            else
            {
                reloadCreds = true;
            }

            if (reloadCreds)
            {
                try
                {

                    // The same rule as in the main check chooses the login: the agent's own
                    // registration without both client values, and the client-credentials grant
                    // with them.
                    if (String.IsNullOrEmpty(clientID) || String.IsNullOrEmpty(clientSecret))
                    {
                        token = getLoginToken(proxyLoc);
                    }
                    else
                    {
                        token = getLoginToken(proxyLoc, clientID, clientSecret);
                    }
                    // A failed login is only logged. The requests that follow then return empty
                    // strings, and parsing those throws to the caller.
                    if (token == null)
                    {
                        log4.Debug("Login error occured");
                    }




                }
                catch (Exception ex)
                {
                    log4.Debug("Login error occured", ex);
                }

            }

            log4.Debug("Token refresh completed ");


            //Now we can start to query the devicelist, using our last token
            String nextRef = String.Empty;
            // scopeKeys collects one scope_value parameter per accepted device, for the single
            // alert-status query after paging.
            String scopeKeys = String.Empty;
            do
            {
                String devJson = String.Empty;
                //Iterate through all available pages of the devicelist, if thats necessary
                if (String.IsNullOrEmpty(nextRef))
                {
                    devJson = executeAcronisGetRequest(proxyLoc, "/api/resource_manager/v1/epm/resources?embed=details&embed=agent&embed=allowed_actions&embed=asz&embed=license&embed=attributes&limit=30&order=desc(isGroup)&order=asc(name)&tenant=" + tenantID);
                }
                else
                {
                    devJson = executeAcronisGetRequest(proxyLoc, "/api/resource_manager/v1/epm/resources?embed=details&embed=agent&embed=allowed_actions&embed=asz&embed=license&embed=attributes&limit=30&order=desc(isGroup)&order=asc(name)&tenant=" + tenantID + "&after=" + HttpUtility.UrlEncode(nextRef));
                }

                // An empty response from executeAcronisGetRequest makes this parse throw, which
                // ends the device fetch.
                JObject items = JObject.Parse(devJson);
                foreach (JObject dev in items["items"])
                {
                    //We need to fill our structure
                    AcronisDevice device = new AcronisDevice();

                    // The type is lowercased so that it can match the lowercase entries in filter.
                    device.Type = ((JValue)dev["type"]).Value.ToString().ToLower();
                    string tenant_name = string.Empty;
                    // A missing tenant object or name is swallowed here and leaves tenant_name
                    // empty, which excludes the resource in the test below.
                    try
                    {
                        tenant_name = ((JValue)dev["tenant"]["name"]).Value.ToString();
                    }
                    catch (Exception)
                    {

                    }
                    // Only include devices we really are interested in
                    if ((filter.Contains(device.Type)) && !string.IsNullOrEmpty(tenant_name))
                    {
                        // The id is lowercased both as the dictionary key and as the value used to
                        // match alert statuses, while the scope query gets an uppercase copy.
                        // Example: id "abc" is stored as "abc" and adds "&scope_value=ABC".
                        device.Id = ((JValue)dev["id"]).Value.ToString().ToLower();
                        device.ResourceID = ((JValue)dev["id"]).Value.ToString().ToLower();
                        scopeKeys = scopeKeys + "&scope_value=" + device.ResourceID.ToUpper();

                        device.Name = ((JValue)dev["displayName"]).Value.ToString();

                        // A missing or non-numeric score is swallowed and leaves CyberFitScore at
                        // whatever AcronisDevice sets by default.
                        try
                        {
                            if (dev.ContainsKey("cyberFitScore"))
                            {
                                device.CyberFitScore = Int32.Parse(((JValue)dev["cyberFitScore"]).Value.ToString());
                            }
                        }
                        catch (Exception)
                        {

                        }

                        // The raw state text is stored unchanged; the main check compares it with
                        // "notProtected".
                        device.AggregateStatus = ((JValue)dev["status"]["state"]).Value.ToString();

                        device.BackupData = new AcronisBackupData();
                        JObject statusObj = (JObject)dev["status"];
                        // needFallback stays true unless the machine-backup action time was read,
                        // so the older lastSuccessBackup field is consulted only when the
                        // preferred source is missing or unparseable.
                        Boolean needFallback = true;
                        try
                        {
                            
                            if(statusObj.ContainsKey("lastSuccessActions"))
                            {
                                // The preferred backup time is the last successful machine-backup
                                // action, and the applied policy names become the plan. Any
                                // failure here is swallowed and leads to the fallback.
                                JObject actionObj = (JObject)statusObj["lastSuccessActions"];
                                
                                //Check first for values in machine type
                                if (actionObj.ContainsKey("policy.backup.machine"))
                                {
                                    device.BackupData.AssignedPlan = ((JValue)dev["status"]["appliedPolicyNames"]).Value.ToString();
                                    device.BackupData.LastSuccessfullBackup = DateTime.Parse(((JValue)actionObj["policy.backup.machine"]).Value.ToString());
                                    needFallback = false;
                                }

                            }

                        }
                        catch(Exception)
                        {
                            
                        }
                                
                        // Fallback
                        if ((needFallback) && ((JObject)dev["status"]).ContainsKey("lastSuccessBackup"))
                        {
                            device.BackupData.AssignedPlan = ((JValue)dev["status"]["appliedPolicyNames"]).Value.ToString();
                            device.BackupData.LastSuccessfullBackup = DateTime.Parse(((JValue)dev["status"]["lastSuccessBackup"]).Value.ToString());
                        }

                        if (((JValue)dev["agent"]["communication"]["online"]).Value.ToString() == "true")
                        {
                            device.IsOnline = true;
                        }
                        else
                        {
                            device.IsOnline = false;
                        }

                        if (((JValue)dev["agent"]["enabled"]).Value.ToString() == "true")
                        {
                            device.IsEnabled = true;
                        }
                        else
                        {
                            device.IsEnabled = false;
                        }

                        // The first resource seen with an id wins; later duplicates across pages
                        // are dropped.
                        if (!deviceList.ContainsKey(device.Id))
                        {
                            deviceList.Add(device.Id, device);
                        }


                    }

                }


                // The cursor is cleared before each read, so the loop ends on the first page
                // without an "after" cursor. A page without paging.cursors throws instead.
                nextRef = string.Empty;
                JObject paging = (JObject)items["paging"]["cursors"];
                if (paging.ContainsKey("after"))
                {
                    nextRef = ((JValue)paging["after"]).Value.ToString();
                }
            }
            while (!String.IsNullOrEmpty(nextRef));

            log4.Debug("Devices Count: " + deviceList.Count);

            // Dictionary with our Acronis Alert
            Dictionary<string, AcronisAlert> alertList = new Dictionary<string, AcronisAlert>();

            // One status request covers every accepted device. With no devices, scopeKeys is empty
            // and the query carries only the scope key.
            string alertJson = executeAcronisGetRequest(proxyLoc, "/api/alert_manager/v1/status?scope_key=resourceId" + scopeKeys);

            JObject alertitems = JObject.Parse(alertJson);

            foreach (JObject alert in alertitems["items"])
            {
                AcronisAlert ala = new AcronisAlert();

                String resourceID = ((JValue)alert["scope"]["resourceId"]).Value.ToString().ToLower();
                ala.AlertSeverity = translateSeverityString(((JValue)alert["status"]["severity"]).Value.ToString());
                ala.AlertType = ((JValue)alert["status"]["type"]).Value.ToString();

                ala.UpdatedAt = DateTime.Parse(((JValue)alert["status"]["createdAt"]).Value.ToString());

                // The message key follows the severity: warnings read their cause from
                // warningMessage and all other severities from errorMessage. A missing path leaves
                // the message empty.
                string message = "errorMessage";

                if (ala.AlertSeverity == Severity.Warning)
                {
                    message = "warningMessage";
                }

                try
                {
                    ala.Message = ((JValue)alert["status"]["details"][message]["context"]["cause_str"]).Value.ToString();
                }
                catch (Exception)
                {
                    ala.Message = String.Empty;
                }

                try
                {
                    ala.Plan = ((JValue)alert["status"]["details"]["planName"]).Value.ToString();
                }
                catch (Exception)
                {

                }


                // The resource name falls back to activityName when resourceName is absent; if
                // both are missing, Resource keeps its default.
                try
                {
                    ala.Resource = ((JValue)alert["status"]["details"]["resourceName"]).Value.ToString();
                }
                catch (Exception)
                {
                    try
                    {
                        ala.Resource = ((JValue)alert["status"]["details"]["activityName"]).Value.ToString();
                    }
                    catch (Exception)
                    {
                    }
                }

                // Keys are lowercased to match ResourceID, and only the first status per resource
                // is kept.
                if (!alertList.ContainsKey(resourceID))
                {
                    alertList.Add(resourceID, ala);
                }


            }

            //Iterate through our Device list and use our alert, if we can find one
            foreach (KeyValuePair<string, AcronisDevice> d in deviceList)
            {
                // Devices without a matching status entry keep the LatestStatus value that
                // AcronisDevice starts with.
                if (alertList.ContainsKey(d.Value.ResourceID))
                {
                    d.Value.LatestStatus = alertList[d.Value.ResourceID];
                }
            }

            return deviceList;
        }

        //get alerts
        private List<AcronisAlert> getAlerts(String proxyLoc, String tenantID)
        {
            // Collects the alerts whose tenant locator contains tenantID, following the same
            // "after" cursor paging as the device list. Any failure is logged and rethrown, so the
            // caller never gets a partial list.
            List<AcronisAlert> alerts = new List<AcronisAlert>();

            try
            {
                String nextRef = String.Empty;
                do
                {
                    String alertJson = String.Empty;
                    //Iterate through all available pages of the alerts, if thats necessary
                    if (String.IsNullOrEmpty(nextRef))
                    {
                        alertJson = executeAcronisGetRequest(proxyLoc, "/api/alert_manager/v1/alerts");
                    }
                    else
                    {
                        alertJson = executeAcronisGetRequest(proxyLoc, "/api/alert_manager/v1/alerts?after=" + HttpUtility.UrlEncode(nextRef));
                    }

                    JObject items = JObject.Parse(alertJson);
                    foreach (JObject alert in items["items"])
                    {
                        //We need to fill our structure
                        AcronisAlert outAlert = new AcronisAlert();
                        // Contains is a plain substring test on the locator text, so an empty
                        // tenantID matches every alert. In client-credential mode tenantID is the
                        // selected customer.
                        if (((JValue)alert["tenant"]["locator"]).Value.ToString().Contains(tenantID))
                        {
                            if (alert.ContainsKey("_source"))
                            {
                                outAlert.SourceID = ((JValue)alert["_source"]).Value.ToString().ToLower();
                            }

                            // Severity text outside ok, warning and error becomes Critical, so
                            // such alerts are always treated as relevant errors.
                            outAlert.AlertSeverity = translateSeverityString(((JValue)alert["severity"]).Value.ToString());

                            outAlert.UpdatedAt = DateTime.Parse(((JValue)alert["updatedAt"]).Value.ToString());
                            outAlert.AlertType = ((JValue)alert["type"]).Value.ToString();
                            try
                            {
                                // Alerts without a plan name report "N/A" rather than an empty
                                // value.
                                outAlert.Plan = ((JValue)alert["details"]["planName"]).Value.ToString();
                            }
                            catch (Exception)
                            {
                                outAlert.Plan = "N/A";
                            }

                            try
                            {
                                // The resource name is taken from the first present key in this
                                // order: resourceName, machineName, activityName, agentName, else
                                // "N/A". If details itself is missing, the exception is swallowed
                                // and Resource stays unset.
                                JObject alertObj = (JObject)alert["details"];
                                if (alertObj.ContainsKey("resourceName"))
                                {
                                    outAlert.Resource = ((JValue)alert["details"]["resourceName"]).Value.ToString();
                                }
                                else if (alertObj.ContainsKey("machineName"))
                                {
                                    outAlert.Resource = ((JValue)alert["details"]["machineName"]).Value.ToString();
                                }
                                else if (alertObj.ContainsKey("activityName"))
                                {
                                    outAlert.Resource = ((JValue)alert["details"]["activityName"]).Value.ToString();
                                }
                                else if (alertObj.ContainsKey("agentName"))
                                {
                                    outAlert.Resource = ((JValue)alert["details"]["agentName"]).Value.ToString();
                                }
                                else
                                {
                                    outAlert.Resource = "N/A";
                                }
                            }
                            catch (Exception)
                            {

                            }

                            outAlert.AlertType = ((JValue)alert["type"]).Value.ToString();
                            // Warnings read their text from warningMessage and every other
                            // severity from errorMessage, the same rule as for the status entries.
                            string message = "errorMessage";

                            if (outAlert.AlertSeverity == Severity.Warning)
                            {
                                message = "warningMessage";
                            }



                            try
                            {
                                // When the structured cause is missing, errorDescription is tried
                                // next, and an empty message is used when neither exists.
                                outAlert.Message = ((JValue)alert["details"][message]["context"]["cause_str"]).Value.ToString();
                            }
                            catch (Exception)
                            {
                                // old code path, but still in use quite a lot
                                try
                                {
                                    outAlert.Message = ((JValue)alert["details"]["errorDescription"]).Value.ToString();
                                }
                                catch (Exception)
                                {
                                    outAlert.Message = String.Empty;
                                }
                            }

                            // KBLink stuff
                            try
                            {
                                // All six kbLink fields must be present for the link to be built
                                // from their URL-encoded values. If any is missing, the
                                // unformatted template with its placeholders is stored instead.
                                string ser = ((JValue)alert["details"][message]["kbLink"]["serCode"]).Value.ToString();
                                string product = ((JValue)alert["details"][message]["kbLink"]["product"]).Value.ToString();
                                string lineTag = ((JValue)alert["details"][message]["kbLink"]["lineTag"]).Value.ToString();
                                string os = ((JValue)alert["details"][message]["kbLink"]["os"]).Value.ToString();
                                string version = ((JValue)alert["details"][message]["kbLink"]["version"]).Value.ToString();
                                string build = ((JValue)alert["details"][message]["kbLink"]["build"]).Value.ToString();

                                outAlert.KbLink = string.Format(
                                    "https://kb.acronis.com/errorcode?ser={0}&linetag={1}&os={2}&product={3}&version={4}&build={5}&language=en-US",
                                    HttpUtility.UrlEncode(ser),
                                    HttpUtility.UrlEncode(lineTag),
                                    HttpUtility.UrlEncode(os),
                                    HttpUtility.UrlEncode(product),
                                    HttpUtility.UrlEncode(version),
                                    HttpUtility.UrlEncode(build));
                            }
                            catch (Exception)
                            {
                                outAlert.KbLink = "https://kb.acronis.com/errorcode?ser={0}&linetag={1}&os={2}&product={3}&version={4}&build={5}&language=en-US";
                            }

                            alerts.Add(outAlert);
                        }

                    }

                    // Paging stops when a page carries no "after" cursor; a response without
                    // paging.cursors throws and is rethrown below.
                    nextRef = string.Empty;
                    JObject paging = (JObject)items["paging"]["cursors"];
                    if (paging.ContainsKey("after"))
                    {
                        nextRef = ((JValue)paging["after"]).Value.ToString();
                    }
                }
                while (!String.IsNullOrEmpty(nextRef));

            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so the main check reports it through its own
                // catch as unknownErr.
                log4.Debug("Acronis getting alerts failed", ex);
                throw;
            }
            return alerts;
        }

        /// <summary>
        /// Lists the tenants that a client ID and secret can reach. It reads the client's own
        /// tenant id, then returns the children of that tenant whose kind is 40, or the tenant
        /// itself when there are none. It always uses the client-credentials login and renews the
        /// token when it expires within a minute. Errors are logged, and the tenants collected up
        /// to that point are returned, possibly none.
        /// </summary>
        public List<AcronisTenant> getCustomerTenants(String server, String clientID, String clientSecret)
        {
            List<AcronisTenant> tenants = new List<AcronisTenant>();

            try
            {
                //Check token expiry date , new login if expir dat is closer than a minute to now
                Boolean reloadCreds = false;

                if (token != null)
                {
                    DateTime dateToCheck = DateTime.Now;
                    dateToCheck = dateToCheck.AddMinutes(1);
                    if (dateToCheck.CompareTo(token.ExpiryDate) > 0)
                    {
                        reloadCreds = true;
                    }
                }
                else
                {
                    reloadCreds = true;
                }

                if (reloadCreds)
                {
                    try
                    {
                        token = getLoginToken(server, clientID, clientSecret);
                        if (token == null)
                        {
                            log4.Debug("Login error occured");
                        }

                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Login error occured", ex);
                    }

                }

                // The client record is read to find the tenant id the client belongs to; all
                // tenant lookups start from it.
                String clientInfo = executeAcronisGetRequest(server, "/api/2/clients/" + clientID);

                JObject clientJson = JObject.Parse(clientInfo);
                //We need to fill our structure

                String tenant_id = ((JValue)clientJson["tenant_id"]).Value.ToString();

                String groupinfo = executeAcronisGetRequest(server, "/api/1/groups/" + tenant_id + "/children");
                JObject groupjson = JObject.Parse(groupinfo);


                //First iteration to get our customers
                foreach (JObject singleCustomer in groupjson["items"])
                {
                    // Only child groups whose kind equals 40 become entries; every other child is
                    // skipped.
                    if (Int32.Parse(((JValue)singleCustomer["kind"]).Value.ToString()) == 40)
                    {
                        AcronisTenant t = new AcronisTenant();
                        t.Name = ((JValue)singleCustomer["name"]).Value.ToString();
                        t.TenantID = Int32.Parse(((JValue)singleCustomer["id"]).Value.ToString());
                        t.TenantUUID = ((JValue)singleCustomer["uuid"]).Value.ToString();
                        tenants.Add(t);
                    }
                }

                //We didnt find any customers.. Try the company
                if (tenants.Count == 0)
                {
                    // When no child qualified, the client's own tenant is returned as the single
                    // entry, so a successful call yields at least one tenant.
                    String clientInfoTenant = executeAcronisGetRequest(server, "/api/1/groups/" + tenant_id);
                    JObject tenjson = JObject.Parse(clientInfoTenant);
                    AcronisTenant t = new AcronisTenant();
                    t.Name = ((JValue)tenjson["name"]).Value.ToString();
                    t.TenantID = Int32.Parse(((JValue)tenjson["id"]).Value.ToString());
                    t.TenantUUID = ((JValue)tenjson["uuid"]).Value.ToString();
                    tenants.Add(t);
                }

            }
            catch (Exception ex)
            {
                // Unlike the other fetch methods, this one does not rethrow, so callers cannot
                // tell a failure from an empty result except through the log.
                log4.Debug("Acronis getting customer tenants failed", ex);
            }
            return tenants;
        }

        //getOutdatedDevices
        public List<AcronisUpdateDevice> getOutdatedDevices(String proxyLoc, String tenantID, String clientID, String clientSecret)
        {
            List<AcronisUpdateDevice> devices = new List<AcronisUpdateDevice>();

            try
            {
                //Check token expiry date , new login if expir dat is closer than a minute to now
                Boolean reloadCreds = false;

                if (token != null)
                {
                    DateTime dateToCheck = DateTime.Now;
                    if (dateToCheck.CompareTo(token.ExpiryDate) > 0)
                    {
                        reloadCreds = true;
                    }
                    else
                    {
                        dateToCheck = DateTime.Now;
                        dateToCheck = dateToCheck.AddMinutes(1);
                        if (dateToCheck.CompareTo(token.ExpiryDate) > 0)
                        {
                            reloadCreds = true;
                        }
                    }
                }
                else
                {
                    reloadCreds = true;
                }

                if (reloadCreds)
                {
                    try
                    {
                        if (String.IsNullOrEmpty(clientID) || String.IsNullOrEmpty(clientSecret))
                        {
                            token = getLoginToken(proxyLoc);
                        }
                        else
                        {
                            token = getLoginToken(proxyLoc, clientID, clientSecret);
                        }
                        if (token == null)
                        {
                            log4.Debug("Login error occured");
                        }




                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Login error occured", ex);
                    }

                }

                log4.Debug("Token refresh completed ");

                // The server does the filtering through up_to_date=false, so every returned item
                // is reported as outdated by the caller.
                String devJson = executeAcronisGetRequest(proxyLoc, "/api/agent_manager/v2/agents?tenant_id=" + tenantID + "&up_to_date=false");
                JObject deviceJson = JObject.Parse(devJson);
                log4.Debug("deviceJson " + devJson);

                // Each item must carry both installer_version.current.release_id and
                // installer_version.latest.release_name, otherwise the cast or lookup throws and
                // the whole list is lost.
                foreach (JObject devInfo in deviceJson["items"])
                {
                    AcronisUpdateDevice dev = new AcronisUpdateDevice();
                    dev.Name = ((JValue)devInfo["displayName"]).Value.ToString();
                    dev.VersionCurrent = ((JValue)devInfo["installer_version"]["current"]["release_id"]).Value.ToString();
                    dev.VersionAvailable = ((JValue)devInfo["installer_version"]["latest"]["release_name"]).Value.ToString();
                    devices.Add(dev);
                }



            }
            catch (Exception ex)
            {
                log4.Debug("Acronis getting devices failed", ex);
                throw;
            }

            return devices;
        }

        /// <summary>
        /// Sends an authorised GET and returns the response body, or an empty string when the
        /// request did not complete or threw. A null token throws inside the try and also gives an
        /// empty string. RestSharp reports HTTP error statuses as Completed, so their bodies are
        /// returned as content.
        /// </summary>
        public string executeAcronisGetRequest(String proxyLoc, String resource)
        {
            var client = new RestClient(proxyLoc);

            string contentRSP = string.Empty;
            try
            {
                var request = new RestRequest(resource, Method.GET);
                request.AddHeader("Authorization", "Bearer " + token.AccessToken);


                IRestResponse response = client.Execute(request);

                if (response.ResponseStatus == RestSharp.ResponseStatus.Completed)
                {
                    contentRSP = response.Content;
                    log4.Debug("resource: " + resource + " , json: " + contentRSP);
                }
                else
                {
                    log4.Debug("RSP Error: " + response.ErrorMessage);
                    log4.Debug("RSP: " + response.Content);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("executing API command failed", ex);
            }

            return contentRSP;
        }

        /// <summary>
        /// Logs in through the local agent. It first posts to the service's client-registration
        /// endpoint with the Windows default credentials to obtain a client id and secret, then
        /// requests a password-grant token with those values as Basic authentication. The expiry is
        /// taken from expires_in: for example, 3600 gives a token valid for one hour from now. Any
        /// failure returns null.
        /// </summary>
        private LoginToken getLoginToken(String proxyLoc)
        {
            LoginToken t = null;

            try
            {
                log4.Debug("Detected proxy location: " + proxyLoc);
                var client = new RestClient(proxyLoc);

                var request = new RestRequest("/idp/clients", Method.POST);
                request.UseDefaultCredentials = true;

                IRestResponse response = client.Execute(request);


                JObject credentials = JObject.Parse(response.Content);
                //We need to fill our structure

                String clientID = ((JValue)credentials["client_id"]).Value.ToString();
                String clientSecret = ((JValue)credentials["client_secret"]).Value.ToString();
                // Basic authentication is the Base64 form of "id:secret" in ASCII.
                String preAuth = clientID + ":" + clientSecret;
                String encAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes(preAuth));
                
                request = new RestRequest("/idp/token", Method.POST);
                request.AddHeader("Authorization", "Basic " + encAuth);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                string body = "grant_type=password";
                request.AddBody(body);

                response = client.Execute(request);
                JObject tokenInfo = JObject.Parse(response.Content);
                string accessToken = ((JValue)tokenInfo["access_token"]).Value.ToString();
                long expireSeconds = Int64.Parse(((JValue)tokenInfo["expires_in"]).Value.ToString());
                //Build our token
                t = new LoginToken();
                t.AccessToken = accessToken;
                t.ExpiryDate = DateTime.Now.AddSeconds(expireSeconds);

            }
            catch (Exception ex)
            {
                log4.Debug("Login mechanism failed", ex);
            }

            return t;
        }

        /// <summary>
        /// Logs in with a caller-supplied client id and secret through the client-credentials grant
        /// and computes the expiry from expires_in. Any failure, including a body without
        /// access_token, returns null.
        /// </summary>
        private LoginToken getLoginToken(String server, String clientID, String clientSecret)
        {
            LoginToken t = null;

            try
            {
                log4.Debug("Detected proxy location: " + server);
                var client = new RestClient(server);

                String preAuth = clientID + ":" + clientSecret;
                String encAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes(preAuth));

                var request = new RestRequest("/api/2/idp/token", Method.POST);
                request.AddHeader("Authorization", "Basic " + encAuth);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");


                // With a POST request RestSharp sends this parameter in the form-encoded body,
                // which matches the content type set above.
                request.AddParameter("grant_type", "client_credentials");

                IRestResponse response = client.Execute(request);


                JObject tokenInfo = JObject.Parse(response.Content);
                string accessToken = ((JValue)tokenInfo["access_token"]).Value.ToString();
                long expireSeconds = Int64.Parse(((JValue)tokenInfo["expires_in"]).Value.ToString());

                t = new LoginToken();
                t.AccessToken = accessToken;
                t.ExpiryDate = DateTime.Now.AddSeconds(expireSeconds);

            }
            catch (Exception ex)
            {
                log4.Debug("Login mechanism failed", ex);
            }

            return t;
        }

        /// <summary>
        /// Runs the aakore tool with "info --raw" and reads its standard output. It expects at
        /// least three concatenated JSON objects: the first gives the API location, the second the
        /// resource and agent ids, and the third the tenant id and server. Returns null when the
        /// output is empty or anything fails, including a missing executable.
        /// </summary>
        public EndpointResourceData getEndpointResourceDate()
        {
            EndpointResourceData resData = null;

            try
            {
                // We can query some attribtues using the aakore tool
                // C:\Program Files\Common Files\Acronis\Agent\aakore.exe info --raw

                ProcessStartInfo ProcessInfo = new ProcessStartInfo(detectAakorePath(), "info --raw")
                {
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };

                String output = string.Empty;
                using (Process myProcess = new Process())
                {
                    myProcess.StartInfo = ProcessInfo;

                    myProcess.Start();

                    // Waits at most 30 seconds for the tool to exit and then reads everything it
                    // wrote to standard output.
                    myProcess.WaitForExit(30000);
                    output = myProcess.StandardOutput.ReadToEnd();

                }

                if (!String.IsNullOrEmpty(output))
                {
                    resData = new EndpointResourceData();
                    // The tool prints several JSON objects back to back, so they are joined into
                    // one array. Example: "{a}\n{b}" becomes "{a}{b}", then "{a},{b}", then
                    // "[{a},{b}]".
                    output = output.Replace("\n", "").Replace("\r", "");
                    output = output.Replace("}{", "},{");
                    output = "[" + output + "]";

                    JArray jsonOut = JArray.Parse(output);
                    resData.ProxyLocation = ((JValue)jsonOut[0]["location"]).Value.ToString();
                    resData.ResourceID = ((JValue)jsonOut[1]["resourceId"]).Value.ToString();
                    resData.AgentID = ((JValue)jsonOut[1]["id"]).Value.ToString();
                    resData.TenantID = ((JValue)jsonOut[2]["tenantId"]).Value.ToString();
                    resData.ServerURL = ((JValue)jsonOut[2]["server"]).Value.ToString();


                }



            }
            catch (Exception ex)
            {
                log4.Debug("Getting aakore information failed", ex);
            }

            return resData;
        }

        /// <summary>
        /// Returns the aakore executable path from the "path" value of the local-machine registry
        /// key, and falls back to the default install path when the key or value is missing or the
        /// registry read fails.
        /// </summary>
        private String detectAakorePath()
        {
            String p = @"C:\Program Files\Common Files\Acronis\Agent\aakore.exe";
            try
            {

                // Opening the registry key
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Acronis\aakore"))
                {
                    if (rk != null)
                    {
                        p = rk.GetValue("path", @"C:\Program Files\Common Files\Acronis\Agent\aakore.exe").ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Debug("Detecting aakore path failed", ex);
            }

            return p;

        }

        /// <summary>
        /// Maps only the exact text "ok" to OK; every other value, including null or a different
        /// case, gives NotProtected.
        /// </summary>
        private AcronisStatus translateStatusString(String statusRAW)
        {
            AcronisStatus stat = AcronisStatus.NotProtected;

            if (statusRAW == "ok")
            {
                stat = AcronisStatus.OK;
            }
            return stat;
        }

        /// <summary>
        /// The match is case-sensitive, and any unknown text becomes Critical. Example: "Warning"
        /// with a capital letter maps to Critical, not Warning.
        /// </summary>
        private Severity translateSeverityString(String severity)
        {
            Severity stat = Severity.Critical;

            switch (severity)
            {
                case "ok":
                    stat = Severity.OK;
                    break;
                case "warning":
                    stat = Severity.Warning;
                    break;
                case "error":
                    stat = Severity.Error;
                    break;
                case "critical":
                default:
                    stat = Severity.Critical;
                    break;
            }
            return stat;
        }

        /// <summary>
        /// Reads the "agent" attribute group and sets IsEnabled and IsOnline from the "enabled" and
        /// "is_online" keys, where only a numeric value of 1 means true. A parse error stops the
        /// loop, is logged, and dev is returned with the values set so far.
        /// </summary>
        private AcronisDevice fillInDeviceAttributes(JArray attributes, AcronisDevice dev)
        {
            try
            {

                foreach (JObject deviceAttribute in attributes)
                {

                    String type = ((JValue)deviceAttribute["name"]).Value.ToString();
                    JArray devAttList = (JArray)deviceAttribute["kvs"];

                    if (type == "agent")
                    {
                        foreach (JObject singleL in devAttList)
                        {
                            //We need to get our "enabled" & is_online value here
                            string key = ((JValue)singleL["key"]).Value.ToString();

                            switch (key)
                            {
                                case "enabled":
                                    if (Int32.Parse(((JValue)singleL["value"]).Value.ToString()) == 1)
                                    {
                                        dev.IsEnabled = true;
                                    }
                                    else
                                    {
                                        dev.IsEnabled = false;
                                    }
                                    break;

                                case "is_online":
                                    if (Int32.Parse(((JValue)singleL["value"]).Value.ToString()) == 1)
                                    {
                                        dev.IsOnline = true;
                                    }
                                    else
                                    {
                                        dev.IsOnline = false;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else if (type == "cyberfit")
                    {
                        //Not used here
                        Int32 score = Int32.Parse(((JValue)devAttList.First["value"]).Value.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Parsing device attributes failed", ex);
            }

            return dev;

        }
    }
}
