/*
 * Builds the AD security report for one agent run. getADSecurityInfo stores the caller's SensorDB
 * and clears a saved input directory. It then takes the alert list from JSON cached in that
 * database, or queries AlertManager when nothing can be loaded, and caches a non-empty result.
 * Each alert becomes a Critical result value and a message line. After that it appends allowed
 * encryption types, the krbtgt password change date and an Everyone-permission audit, each in its
 * own try so that one failing section does not stop the others. resetAlerts deletes the cache so
 * the next run queries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using System.IO;
using Newtonsoft.Json;
using QuaneVex.Agent.Common.DetectFunctions;
using System.DirectoryServices;

namespace QuaneVex.Agents.ADSecurityCheckAgent
{
    public class ADSecurityFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ADSecurityCheckAgent));
        /// <summary>
        /// Set by getADSecurityInfo and read by saveCurrentResult and loadCurrentResult. Until it
        /// is set, saving is skipped and loading returns null.
        /// </summary>
        private SensorDB db = null;
        AlertManager alertManager = new AlertManager();
         private readonly string PROT_DIR_SAVE = @"C:\ProgramData\quanevex3\LateralMovementModule\input.json";


        public Result getADSecurityInfo(string protectedDirsRAW, int threshBrutForce, int threshAdminShare, int threshKerberoasting, int threshKerbAttack, int interval, SensorDB db, Result result)
        {
            StringBuilder messageBuilder = new StringBuilder();
            messageBuilder.AppendLine("AD Security Overview");
            messageBuilder.AppendLine("----------------------------------------");
            result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.INTEGER);

            try
            {
                // Must run before loadCurrentResult below, which reads this field.
                this.db = db;


                List<string> protectedDirs = OCCRemoteListParser.parseRemoteList(protectedDirsRAW);

                //reset manual saved input for AD Attack Agent
                try
                {
                    // Deletes the whole directory holding the file recursively, not just the file.
                    // A missing directory or any deletion error is ignored.
                    string protFileSaveDir = Path.GetDirectoryName(PROT_DIR_SAVE);
                    if (Directory.Exists(protFileSaveDir))
                    {
                        Directory.Delete(protFileSaveDir, true);
                    }
                }
                catch (Exception)
                {

                }

                List<Alert> loadedResult = loadCurrentResult();
                List<Alert> alerts = new List<Alert>();
                // null means no cached list could be read, either because there is no database or
                // because reading or parsing failed. Only non-empty lists are saved, so a run with
                // zero alerts queries the alert manager again next time. A run that found alerts
                // reuses that same list until resetAlerts clears it.
                if (loadedResult == null)
                {
                    alerts = alertManager.getAlertsForTimeSpan(protectedDirs, threshBrutForce, threshAdminShare, threshKerbAttack, threshKerberoasting, interval);
                    if (alerts.Count > 0)
                        saveCurrentResult(alerts);
                }
                else
                {
                    alerts = loadedResult;
                }

                // This is a per-type cap. Each counter is incremented before the comparison, so
                // with a cap of 30 the 30th and later alerts of a type are skipped, and at most 29
                // per type reach the result and the message.
                int maxAlertCount = 30;
                int countKerberoast = 0;
                int countKerbAttack = 0;
                int countBrutForce = 0;
                int countAdminShare = 0;


                foreach (Alert alert in alerts)
                {
                    // Any alert at all marks the overall result Critical, including one beyond the
                    // cap or one of an unknown type.
                    result.State = ResultState.Critical;
                    ResultValue alertVal = new ResultValue(ResultState.Critical);
                    alertVal.addValue("date", alert.created);
                    try
                    {
                        alertVal.addValue("host", alert.ip + "(" + alert.hostname + ")");
                    }
                    catch (Exception)
                    {
                        alertVal.addValue("host", "N/A");
                    }

                    // Resolve details
                    string details = alert.details;

                    if (alert.type != null && alert.type == "AdminNetworkShareDetection")
                    {
                        details = alert.details;
                    }
                    else if (alert.last_event != null && alert.last_event.details != null)
                    {
                        details = string.IsNullOrEmpty(alert.details) ? alert.last_event.details : alert.details + Environment.NewLine + Environment.NewLine + alert.last_event.details;
                    }

                    alertVal.addValue("details", details);
                    alertVal.addValue("type", alert.type);
                    alertVal.addValue("id", alert.event_id);

                    // A type not listed here increments no counter and adds no result value, but
                    // it still sets Critical and adds a details line.
                    switch (alert.type)
                    {
                        case "AdminNetworkShareDetection":
                            countAdminShare++;
                            if (countAdminShare >= maxAlertCount)
                                break;
                            result.addValue("adShareAl", alertVal);
                            messageBuilder.AppendLine("Alert found: " + alert.created.ToString() + ", host:  " + alert.name + " , type: " + alert.type + " , id: " + alert.event_id);
                            break;
                        case "BruteForceUserDetection":
                            countBrutForce++;
                            if (countBrutForce >= maxAlertCount)
                                break;
                            result.addValue("brutFrcAl", alertVal);
                            messageBuilder.AppendLine("Alert found: " + alert.created.ToString() + ", host:  " + alert.name + " , type: " + alert.type + " , id: " + alert.event_id);
                            break;
                        case "KerberosAttackDetection":
                            countKerbAttack++;
                            if (countKerbAttack >= maxAlertCount)
                                break;
                            result.addValue("kerbAttAl", alertVal);
                            messageBuilder.AppendLine("Alert found: " + alert.created.ToString() + ", host:  " + alert.name + " , type: " + alert.type + " , id: " + alert.event_id);
                            break;
                        case "KerberoastingDetection":
                            countKerberoast++;
                            if (countKerberoast < maxAlertCount)
                            {
                                result.addValue("kerbRoastAl", alertVal);
                                messageBuilder.AppendLine("Alert found: " + alert.created.ToString() + ", host:  " + alert.name + " , type: " + alert.type + " , id: " + alert.event_id);
                            }
                            break;
                    }
                    // Runs for every alert, including those skipped by the cap, so the message can
                    // hold details lines with no matching "Alert found" line.
                    messageBuilder.AppendLine("---Details: " + details);
                }

                // A type with no counted alerts gets an OK value. Together these four checks give
                // each known type either alert values or an OK marker.
                if (countAdminShare == 0)
                {
                    result.addValue("noADShareAl", new ResultValue(ResultState.OK));
                    messageBuilder.AppendLine("--OK: No admin share alerts detected!");
                }
                if (countBrutForce == 0)
                {
                    result.addValue("noBrutFrcAl", new ResultValue(ResultState.OK));
                    messageBuilder.AppendLine("--OK: No brute force user alerts detected!");
                }
                if (countKerbAttack == 0)
                {
                    result.addValue("noKerbAttAl", new ResultValue(ResultState.OK));
                    messageBuilder.AppendLine("--OK: No kerberos attacks detected!");
                }
                if (countKerberoast == 0)
                {
                    result.addValue("noKerbRoastAl", new ResultValue(ResultState.OK));
                    messageBuilder.AppendLine("--OK: No kerberoasting attacks detected!");
                }

                try
                {
                    // Encryption types are read locally first and taken from AD only when the
                    // local list is empty. If both lists are empty, the section is left out.
                    List<EncryptionType> allowedEncs = LocalHelper.GetAllowedEncryptionTypes();
                    if(allowedEncs.Count == 0)
                    {
                        allowedEncs = LocalHelper.getAllowedEncryptionTypesByAD();
                    }

                    if (allowedEncs.Count > 0)
                    {
                        messageBuilder.AppendLine();
                        messageBuilder.AppendLine("Allowed Encryption types");
                        messageBuilder.AppendLine("----------------------------------------");

                        foreach (EncryptionType enc in allowedEncs)
                        {
                            ResultValue encResVal = new ResultValue();
                            // An outdated type is marked Critical only inside its own value.
                            // result.State is not changed, so this section alone cannot make the
                            // run Critical.
                            if (enc.IsOutdated)
                            {
                                encResVal.addValue("encState", ResultState.Critical);
                                messageBuilder.AppendLine("----ERROR: Allowed encryption type " + enc.Name);
                            }
                            else
                            {
                                encResVal.addValue("encState", ResultState.OK);
                                messageBuilder.AppendLine("----OK: Allowed encryption type " + enc.Name);
                            }
                            encResVal.addValue("name", enc.Name);
                            // Every type is added under the same key "encryptionInfo", once per
                            // type.
                            result.addValue("encryptionInfo", encResVal);
                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Debug("Failed to get allowed encryption types", e);
                }


                try
                {
                    messageBuilder.AppendLine();
                    messageBuilder.AppendLine("Extended security information");
                    messageBuilder.AppendLine("----------------------------------------");

                    DateTime lastPwChange = LocalHelper.GetKrbtgtPwdLastSet();
                    ResultValue crVal = new ResultValue();
                    // DateTime.MinValue is treated as the password never having been set. As with
                    // encryption types, this only flags the value and leaves result.State
                    // unchanged.
                    if (lastPwChange == DateTime.MinValue)
                    {
                        crVal.addValue("krbPwdNotSet", 1);
                        messageBuilder.AppendLine("---ERROR: Last password change for krbtgt is never!");
                    }
                    else
                    {
                        messageBuilder.AppendLine("---OK: Last password change for krbtgt is from " + lastPwChange.ToString());
                        crVal.addValue("krbPwdDate", lastPwChange.ToString());
                    }
                    result.addValue("extSecInfo", crVal);
                }
                catch (Exception e)
                {
                    log4.Debug("Failed to get golden ticket information", e);
                }

                try
                {
                    messageBuilder.AppendLine();
                    messageBuilder.AppendLine("Permission Overview");
                    messageBuilder.AppendLine("----------------------------------");
                    // Audits the two listed directories for Everyone access. The findings go only
                    // into the message text, not into result values or state, and any failure
                    // silently drops the rest of this section.
                    var audit = EveryoneAuditor.FindEveryoneIssues(new[] { @"C:\Windows", @"C:\ProgramData" }, true, 2, false);

                    if (audit.NtfsIssues.Count == 0)
                    {
                        messageBuilder.AppendLine("---OK: No NTFS issues found!");

                    }
                    else
                    {
                        foreach (PathIssue pathIssue in audit.NtfsIssues)
                        {
                            messageBuilder.AppendLine("--Path: " + pathIssue.Path);
                            messageBuilder.AppendLine("----InheritanceDisabled: " + pathIssue.InheritanceDisabled.ToString() + " --Explicit: " + pathIssue.EveryoneExplicitAllow.ToString() + " Inhereted: " + pathIssue.EveryoneInheritedAllow.ToString() + " rights: " + pathIssue.RightsSummary);
                        }
                    }
                    if(audit.ShareIssues.Count == 0)
                    {
                        messageBuilder.AppendLine("---OK: No share issues found!");
                    }
                    else
                    {
                        foreach (ShareIssue shareIssue in audit.ShareIssues)
                        {
                            // Builds a UNC path from the local machine name and the share name:
                            // machine DC01 and share data give \\DC01\data.
                            messageBuilder.AppendLine("--Path: \\\\" + Environment.MachineName + @"\" + shareIssue.ShareName);
                            messageBuilder.AppendLine("------Share Mask: " + shareIssue.ShareAccessMaskHex + ", NTFS=" + shareIssue.NtfsRightsSummary);
                        }
                    }
                }
                catch(Exception)
                {

                }

            }
            catch (Exception e)
            {
                // Errors from outside the inner try blocks land here. The message built so far is
                // kept, because Message is assigned after the catch.
                log4.Error("AD Security , exec", e);
                messageBuilder.AppendLine("Unknown error occured while executing the AD Security check!");
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }
            result.Message = messageBuilder.ToString();
            return result;
        }

        public void saveCurrentResult(List<Alert> alerts)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(alerts);

                // Without a database the serialized list is dropped silently.
                if (db != null)
                    db.saveInDB("alerts", jsonString);
            }
            catch (Exception e)
            {
                log4.Debug("AD Security, saving result failed", e);
            }
        }

        public List<Alert> loadCurrentResult()
        {
            List<Alert> alerts = null;
            try
            {

                // Any read or parse failure is logged and yields null, which makes
                // getADSecurityInfo fall back to a fresh query.
                if (db != null)
                    alerts = JsonConvert.DeserializeObject<List<Alert>>(db.readFromDB("alerts"));
            }
            catch (Exception e)
            {
                log4.Debug("AD Security, saving result failed", e);
            }

            return alerts;
        }

        public void resetAlerts(SensorDB db)
        {
            // The passed database takes precedence over the stored one. If both are null, nothing
            // is deleted.
            SensorDB targetDb = db ?? this.db;
            if (targetDb != null)
                targetDb.deleteFromDB("alerts");
        }
    }
}
