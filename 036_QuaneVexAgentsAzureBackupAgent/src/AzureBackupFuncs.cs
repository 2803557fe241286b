/*
 * Queries the Azure Resource Manager REST API with an application token and turns Recovery
 * Services backup data into monitoring results. Each public entry point first refreshes the cached
 * authToken field when needed. It then walks subscriptions, their vaults, and each vault's
 * protected or protectable items through private helpers; each helper issues one GET request and
 * returns an empty or partial collection on failure. getAzureBackupFuncs grades every selected
 * protected item on protection state, last backup status and optional backup age, writes a text
 * report into the Result message and attaches per-job values, while getAllJobs and
 * getUnprotectedMachines flatten the same walk into dictionaries. The helpers read authToken, so
 * one of the entry points must have set it first.
 */
using QuaneVex.Agents.Helpers.RestAPI.AzureAD;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using log4net;
using log4net.Config;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using QuaneVex.Agents.Helpers.OCC;
using static System.Environment;

namespace QuaneVex.Agents.AzureBackupAgent
{
    public class AzureBackupFuncs
    {
        /// <summary>
        /// This logs under the agent's type, so messages from this class carry the agent's logger
        /// name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AzureBackupAgent));
        /// <summary>
        /// This field is shared by every method of the instance. It is null until a refresh returns
        /// a token, and each entry point checks for null before the helpers use it.
        /// </summary>
        private AuthenticationResult authToken;

        /// <summary>
        /// Runs the full check and writes its outcome into the given Result: any login, lookup or
        /// grading failure sets the state to ERROR, and all report lines end up in its Message.
        /// Selected job names are matched exactly against item keys, which are the friendly name
        /// and container name joined with "||". Ignore-list entries are matched exactly against
        /// resource names.
        /// </summary>
        public Result getAzureBackupFuncs(string tenantID, string appID, string clientSecret, string selectedJobsRAW, string jobMode, double maxDaysWithoutABackup, bool alertUnprotected, string ignoreListUnproRaw, Result result)
        {
            // 1. Prepare heading of check
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Azure Backup Overview");
            sb.AppendLine("------------------------------------------");
            List<string> selJobs = OCCRemoteListParser.parseRemoteList(selectedJobsRAW);
            List<string> ignoreListUnpro = OCCRemoteListParser.parseRemoteList(ignoreListUnproRaw);
            try
            {
                // 2. check if we have valid cached credentials (Client Credential Grant type)
                if (AZTokenRefresher.aquireNewToken(authToken))
                {
                    // A token for the management API scope is requested only when the refresher
                    // reports that the cached one cannot be reused; otherwise the existing token
                    // is kept.
                    authToken = AZTokenRefresher.refreshToken("https://management.azure.com/.default", tenantID, appID, clientSecret);
                }
                // A null token after the refresh counts as a login failure. Setting the state to
                // ERROR here also keeps the queries below from running.
                if (authToken == null)
                {
                    result.State = ResultState.ERROR;
                    result.addValue("credErr", new ResultValue(ResultState.ERROR));
                    log4.Debug($"Login error occured");
                    sb.AppendLine($"--ERROR: Login was not possible! Please check your entered settings for correctness!");
                }
            }
            catch (Exception e)
            {
                log4.Debug($"Login error occured", e);
                string exceptionDetail = e.Message;
                // The inner exception's message is preferred over the outer one for the text
                // matching below. If reading it fails, the outer message is kept.
                if(e.InnerException != null)
                {
                    try
                    {
                        exceptionDetail = e.InnerException.Message;
                    }
                    catch (Exception)
                    {

                    }
                }
                // Error kinds are distinguished only by substrings of the message text. Anything
                // matching neither pattern is reported as a generic credential error under
                // "credErr".
                if (exceptionDetail.Contains("Check to make sure you have the correct tenant ID"))
                {
                    sb.AppendLine("--ERROR: Login was not possible! The tenant ID seems to be incorrect!");
                    result.State = ResultState.ERROR;
                    result.addValue("tenantErr", new ResultValue(ResultState.ERROR));
                }
                else if (exceptionDetail.Contains("was not found in the directory") && exceptionDetail.Contains("Application with identifier"))
                {
                    sb.AppendLine("--ERROR: Login was not possible! The application ID seems to be incorrect!");
                    result.State = ResultState.ERROR;
                    result.addValue("appIDErr", new ResultValue(ResultState.ERROR));
                }
                else
                {
                    sb.AppendLine($"--ERROR: Login was not possible! Please check your entered settings for correctness!");
                    result.State = ResultState.ERROR;
                    result.addValue("credErr", new ResultValue(ResultState.ERROR));
                }
            }
            // The queries run only if the state is still OK, so any login error above skips
            // straight to the message assignment. The state on entry is whatever the caller's
            // Result held.
            if(result.State == ResultState.OK)
            {
                try
                {
                    // 3. get subscriptions
                    var subscriptions = getSubscriptions();
                    StringBuilder ignoreJobs = new StringBuilder();
                    
                    // fndJobNames collects every job key seen in any vault, whether filtered out
                    // or not. It feeds both the missing-job and ignored-job reports at the end.
                    List<string> fndJobNames = new List<string>();
                    // checkedJobs counts items that pass the selection filter, which equals the
                    // final size of allJobs. sucJobs counts those that also pass every check, so
                    // it never exceeds checkedJobs.
                    int checkedJobs = 0;
                    List<ResultValue> allJobs = new List<ResultValue>();
                    int sucJobs = 0;
                    // This branch is also reached when the subscription request failed, because
                    // getSubscriptions returns an empty list instead of throwing.
                    if (subscriptions.Count == 0)
                    {
                        result.State = ResultState.ERROR;
                        result.addValue("noSubsFnd", new ResultValue(ResultState.ERROR));
                        sb.AppendLine($"---ERROR: No subscription found! Please make sure that the used application is assigned as a reader to the subscription!");
                    }
                    else
                    {
                        // Counts subscriptions whose vault list came back empty, whether they have
                        // no vaults or the request failed.
                        int countSubWNoVaults = 0;
                        foreach (string subscription in subscriptions)
                        {
                            // get all vaults of each subscription
                            var vaults = getVaults(subscription);
                            if (vaults.Count == 0)
                            {
                                countSubWNoVaults++;
                            }
                            else
                            {
                                foreach (string vault in vaults)
                                {
                                    // Items are fetched for every vault regardless of earlier
                                    // failures. A failed request yields no items, and so no job
                                    // entries, for that vault.
                                    var protItems = getProtectedItems(vault);
                                    try
                                    {
                                        log4.Debug($"vaultID: {vault}");
                                    }
                                    catch(Exception e)
                                    {
                                        log4.Debug($"unprotected", e);
                                    }
                                    foreach (var protItem in protItems)
                                    {
                                        // A key that appears in several vaults is recorded once
                                        // here, but each occurrence is still checked and counted
                                        // below.
                                        if (!fndJobNames.Contains(protItem.Key))
                                        {
                                            fndJobNames.Add(protItem.Key);
                                        }
                                        // With no selection, every job is checked. In positive
                                        // mode only selected keys pass; in any other mode selected
                                        // keys are skipped. For example, with the selection
                                        // "web01||c1", positive mode checks only that item, while
                                        // another mode checks everything except it.
                                        if (selJobs.Count > 0)
                                        {
                                            if (jobMode == "positive")
                                            {
                                                if (!selJobs.Contains(protItem.Key))
                                                {
                                                   continue;
                                                }
                                            }
                                            else
                                            {
                                                if (selJobs.Contains(protItem.Key))
                                                {
                                                    continue;
                                                }
                                            }
                                        }
                                        // Each checked job gets its own ResultValue holding the
                                        // vault, names and per-check states. hasError records
                                        // whether any of the three checks failed.
                                        checkedJobs++;
                                        ResultValue resProtItem = new ResultValue();
                                        bool hasError = false;
                                        resProtItem.addValue("vault", vault);
                                        resProtItem.addValue("friendlyName", protItem.Value.FriendlyName);
                                        resProtItem.addValue("containerName", protItem.Value.ContainerName);
                                        // verify protection state
                                        sb.AppendLine($"---Check on job {protItem.Value.FriendlyName},{protItem.Value.ContainerName}");
                                        // Any protection state other than exactly "Protected" (a
                                        // case-sensitive comparison) fails both the job and the
                                        // whole check.
                                        if (protItem.Value.ProtectionState != "Protected")
                                        {
                                            result.State = ResultState.ERROR;
                                            sb.AppendLine($"------ERROR: Protection state is {protItem.Value.ProtectionState}");
                                            resProtItem.addValue("protState", ResultState.ERROR);
                                            hasError = true;
                                        }
                                        else
                                        {
                                            sb.AppendLine($"------OK: Protection state is {protItem.Value.ProtectionState}");
                                            resProtItem.addValue("protState", ResultState.OK);
                                        }
                                        // The raw status text is attached next to the graded
                                        // state.
                                        resProtItem.addValue("protStateStr", protItem.Value.ProtectionState);
                                        // verify last backup state
                                        if (protItem.Value.LastBackupState != "Completed")
                                        {
                                            // Only a last backup status of exactly "Completed"
                                            // passes; any other status fails the job and the whole
                                            // check.
                                            result.State = ResultState.ERROR;
                                            sb.AppendLine($"------ERROR: Backup state is {protItem.Value.LastBackupState}");
                                            resProtItem.addValue("backState", ResultState.ERROR);
                                            hasError = true;
                                        }
                                        else
                                        {
                                            sb.AppendLine($"------OK: Backup state is {protItem.Value.LastBackupState}");
                                            resProtItem.addValue("backState", ResultState.OK);
                                        }
                                        resProtItem.addValue("backStateStr", protItem.Value.LastBackupState);
                                        // verify backup date
                                        if(maxDaysWithoutABackup != -1)
                                        {
                                            // The age check runs only when a limit was configured.
                                            // An item whose backup time could not be parsed still
                                            // holds DateTime.MinValue and is passed to BackupDate
                                            // as is.
                                            if(!BackupDate.backupValidForTimeSpan(protItem.Value.LastBackupDate, maxDaysWithoutABackup))
                                            {
                                                result.State = ResultState.ERROR;
                                                sb.AppendLine($"------ERROR: Last backup was done on {protItem.Value.LastBackupDate.ToString()}");
                                                resProtItem.addValue("backDateState", ResultState.ERROR);
                                                hasError = true;
                                            }
                                            else
                                            {
                                                sb.AppendLine($"------OK: Last backup was done on {protItem.Value.LastBackupDate.ToString()}");
                                                resProtItem.addValue("backDateState", ResultState.OK);
                                            }
                                        }
                                        else
                                        {
                                            // Without a limit, the date is only reported, graded
                                            // INFO, and can never fail the job.
                                            resProtItem.addValue("backDateState", ResultState.INFO);
                                            sb.AppendLine($"------INFO: Last backup was done on {protItem.Value.LastBackupDate.ToString()}");
                                        }
                                        // MinValue means no parsable backup time was read, so no
                                        // date string is attached; the report lines above still
                                        // print the value.
                                        if(protItem.Value.LastBackupDate != DateTime.MinValue)
                                        {
                                            resProtItem.addValue("backDateStr", protItem.Value.LastBackupDate.ToString());
                                        }
                                        
                                        // Only jobs that pass all checks, including the age check
                                        // when it is enabled, count as successful.
                                        if(!hasError)
                                        {
                                            sucJobs++;
                                        }

                                        allJobs.Add(resProtItem);
                                    }

                                    // Unprotected items are checked per vault and reported as
                                    // separate "unprotSys" values. They change the overall state
                                    // but not the job success counts.
                                    if(alertUnprotected)
                                    {
                                        try
                                        {
                                            var unprtItems = getUnprotectedItems(vault);
                                            foreach (var unprtItem in unprtItems)
                                            {
                                                // The ignore list is matched against the resource
                                                // name, not the friendly name.
                                                if(!ignoreListUnpro.Contains(unprtItem.ResourceName))
                                                {
                                                    ResultValue result2 = new ResultValue(ResultState.ERROR);
                                                    result.State = ResultState.ERROR;
                                                    result2.addValue("name", unprtItem.FriendlyName);
                                                    result2.addValue("resource", unprtItem.ResourceName);
                                                    result2.addValue("unprotString", unprtItem.ProtectionState);
                                                    result.addValue("unprotSys", result2);
                                                }
                                            }
                                        }
                                        catch(Exception e)
                                        {
                                            // A failure here is only logged and leaves the state
                                            // unchanged.
                                            log4.Debug($"Unprotected Items", e);
                                        }
                                    }
                                }
                            }
                        }
                        // This is true when no subscription returned any vault. In that case
                        // allJobs stays empty, so the "noJobs" error below is added as well.
                        if(countSubWNoVaults == subscriptions.Count)
                        {
                            result.addValue("noVaults", new ResultValue(ResultState.ERROR));
                            result.State = ResultState.ERROR;
                            sb.AppendLine($"--ERROR: We could not find any vault in the detected subscriptions!!");
                        }
                        if(allJobs.Count > 0)
                        {
                            ResultValue jobOVVal = new ResultValue();
                            // The job summary is OK only when every checked job passed. For
                            // example, 4 checked jobs with 3 successful gives ERROR with succCnt
                            // 3.
                            if(sucJobs == allJobs.Count)
                            {
                                jobOVVal = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                jobOVVal = new ResultValue(ResultState.ERROR);
                                result.State = ResultState.ERROR;
                            }
                            jobOVVal.addValue("succCnt", sucJobs);
                            // Every job value is added under the same "items" key, one call per
                            // job.
                            allJobs.ForEach((items) =>
                            {
                                jobOVVal.addValue("items", items);
                            });
                            result.addValue("azureBackups", jobOVVal);
                        }
                        else
                        {
                            result.addValue("noJobs", new ResultValue(ResultState.ERROR));
                            result.State = ResultState.ERROR;
                            sb.AppendLine($"--ERROR: We could not find any backup jobs in the detected subscriptions!!");
                        }
                    }
                    // The selection reports also run when no subscription was found; fndJobNames
                    // is then empty, so in positive mode every selected name is listed as missing.
                    if (selJobs.Count > 0)
                    {
                        // In positive mode, a mismatch between checked jobs and selected names
                        // means part of the selection was not matched. For example, three selected
                        // names with two found gives checkedJobs 2, not 3, and the name absent
                        // from fndJobNames is listed. The count runs across all vaults, so one key
                        // checked in two vaults adds two.
                        if (jobMode == "positive" && checkedJobs != selJobs.Count)
                        {
                            result.State = ResultState.ERROR;
                            sb.AppendLine("");
                            sb.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");
                            foreach(string selJob in selJobs)
                            {
                                if (!fndJobNames.Contains(selJob))
                                {
                                    ResultValue resJob = new ResultValue(ResultState.ERROR);
                                    resJob.addValue("name", selJob);
                                    result.addValue("missJobInfo", resJob);
                                    sb.AppendLine($"-----------Job: {selJob}");
                                }
                            }
                        }
                        // Operator precedence groups this as (not selected and positive) or
                        // (selected and not positive). That is exactly the set of found jobs the
                        // filter skipped, and each is reported as INFO.
                        foreach (string job in fndJobNames)
                        {
                            if (!selJobs.Contains(job) && jobMode == "positive" || selJobs.Contains(job) && jobMode != "positive")
                            {
                                ResultValue resJob = new ResultValue(ResultState.INFO);
                                resJob.addValue("name", job);
                                result.addValue("ignJobInfo", resJob);
                                ignoreJobs.AppendLine($"-----------Job: {job}");
                            }
                        }
                        
                    }

                }
                catch (Exception e)
                {
                    // Any exception during the queries or grading marks the whole check as failed.
                    // Values added before the exception stay on the result.
                    result.State = ResultState.ERROR;
                    log4.Error("Azure Backup exec failure", e);
                    result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                    sb.AppendLine("--An unknown error occured during the execution of our Azure Backup check");
                }
            }
            // The message is assigned on every path, so login errors and the report text both
            // reach the caller.
            result.Message = sb.ToString();
            return result;

        }

        /// <summary>
        /// Wrapper function which uses a rest api call to retrieve the ids of all accessible azure subscriptions
        /// </summary>
        /// <returns>a list of subscription ids, empty on failure</returns>
        private List<string> getSubscriptions()
        {
            // A single request is made, so only the entries in that response's value array are
            // returned, with duplicate ids removed.
            List<string> result = new List<string>();
            try
            {
                var subscriptionRequest = (HttpWebRequest)WebRequest.Create("https://management.azure.com/subscriptions?api-version=2020-01-01");
                subscriptionRequest.Method = "GET";
                subscriptionRequest.PreAuthenticate = true;
                // This dereferences authToken, so calling it while no token exists throws inside
                // the try and yields an empty list.
                subscriptionRequest.Headers.Add("Authorization", "Bearer " + authToken.AccessToken);
                subscriptionRequest.Accept = "application/json";
                using (HttpWebResponse response = (HttpWebResponse)subscriptionRequest.GetResponse())
                {
                    using (StreamReader outputReader = new StreamReader(response.GetResponseStream()))
                    {
                        var responseString = outputReader.ReadToEnd();
                        var jsonSubscriptionResult = (JObject)JsonConvert.DeserializeObject(responseString);
                        JArray items = (JArray)jsonSubscriptionResult["value"];
                        foreach (var value in items)
                        {
                            // A missing subscriptionId field throws here and ends the loop; ids
                            // collected before it are still returned.
                            string id = ((JValue)((JObject)value)["subscriptionId"]).Value.ToString();
                            if (!result.Contains(id))
                            {
                                result.Add(id);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("AzureBackup subscriptions ", e);
            }
            return result;
        }

        /// <summary>
        /// Wrapper function which uses a rest api call to retrieve the recovery services vaults of a given azure subscription
        /// </summary>
        /// <param name="subscriptionID">azure subscription id</param>
        /// <returns>a list of vault ids, empty on failure</returns>
        private List<string> getVaults(string subscriptionID)
        {
            
            // Vault ids are the full resource ids from the response. getProtectedItems and
            // getUnprotectedItems append them directly after the host name as the request path.
            List<string> result = new List<string>();
            try
            {
                var protectedItemRequest = (HttpWebRequest)WebRequest.Create("https://management.azure.com/subscriptions/"+subscriptionID+"/providers/Microsoft.RecoveryServices/vaults?api-version=2021-01-01");
                
                protectedItemRequest.Method = "GET";
                protectedItemRequest.PreAuthenticate = true;
                protectedItemRequest.Headers.Add("Authorization", "Bearer " + authToken.AccessToken);
                protectedItemRequest.Accept = "application/json";
                using (HttpWebResponse response = (HttpWebResponse)protectedItemRequest.GetResponse())
                { 
                    using (StreamReader outputReader = new StreamReader(response.GetResponseStream()))
                    {
                        var responseString = outputReader.ReadToEnd();
                        var jsonVaultResult = (JObject)JsonConvert.DeserializeObject(responseString);
                        JArray items = (JArray)jsonVaultResult["value"];
                        foreach (var value in items)
                        {
                            string id = ((JValue)((JObject)value)["id"]).Value.ToString();
                            if (!result.Contains(id))
                            {  // add
                                result.Add(id);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("AzureBackup vaults ", e);
            }
            return result;
        }

        /// <summary>
        /// Fetches the backup items of one vault, excluding those whose backupManagementType is
        /// DPM. Each item is keyed by friendly name and container name joined with "||"; for
        /// example, friendly name web01 in container c1 gives "web01||c1".
        /// </summary>
        private Dictionary<string, AzureProtectedItem> getProtectedItems(string vaultID)
        {

            Dictionary<string, AzureProtectedItem> result = new Dictionary<string, AzureProtectedItem>();
            try
            {
                var protectedItemRequest = (HttpWebRequest)WebRequest.Create("https://management.azure.com" + vaultID + "/backupProtectedItems?api-version=2021-01-01&$filter=( backupManagementType ne 'DPM' )");

                protectedItemRequest.Method = "GET";
                protectedItemRequest.PreAuthenticate = true;
                protectedItemRequest.Headers.Add("Authorization", "Bearer " + authToken.AccessToken);
                protectedItemRequest.Accept = "application/json";
                using (HttpWebResponse response = (HttpWebResponse)protectedItemRequest.GetResponse())
                {
                    using (StreamReader outputReader = new StreamReader(response.GetResponseStream()))
                    {
                        var responseString = outputReader.ReadToEnd();
                        var jsonVaultResult = (JObject)JsonConvert.DeserializeObject(responseString);
                        JArray items = (JArray)jsonVaultResult["value"];
                        foreach (var value in items)
                        {
                            JObject valueJobj = (JObject)value;
                            JObject properties = (JObject)valueJobj["properties"];
                            AzureProtectedItem azProtectedItem = new AzureProtectedItem();
                            // These four fields must all be present. A missing one throws, ends
                            // the loop, and the method returns only the items read so far.
                            azProtectedItem.FriendlyName = ((JValue)properties["friendlyName"]).Value.ToString();
                            azProtectedItem.ContainerName = ((JValue)properties["containerName"]).Value.ToString();
                            azProtectedItem.ProtectionState = ((JValue)properties["protectionState"]).Value.ToString();
                            azProtectedItem.LastBackupState = ((JValue)properties["lastBackupStatus"]).Value.ToString();
                            // An absent or unparsable lastBackupTime leaves LastBackupDate at
                            // DateTime.MinValue instead of dropping the item. DateTime.Parse reads
                            // the text using the current culture.
                            try
                            {
                                azProtectedItem.LastBackupDate = DateTime.Parse(((JValue)properties["lastBackupTime"]).Value.ToString());
                            }
                            catch(Exception)
                            {

                            }
                            string vaultKey = azProtectedItem.FriendlyName + "||" + azProtectedItem.ContainerName;
                            // Within one vault the first item with a given key wins, and later
                            // duplicates are dropped.
                            if (!result.ContainsKey(vaultKey))
                            {
                                result.Add(vaultKey, azProtectedItem);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("AzureBackup items ", e);
            }
            return result;
        }

        /// <summary>
        /// Returns every item from the vault's protectable-item query for Azure IaaS VMs. Nothing
        /// is filtered by protection state here, and on failure the items read so far are returned.
        /// </summary>
        private List<AzureProtectableItem> getUnprotectedItems(string vaultID) { 
        
            List<AzureProtectableItem> unprotectedMachines = new List<AzureProtectableItem>();
            try
            {
                var protectedItemRequest = (HttpWebRequest)WebRequest.Create("https://management.azure.com" + vaultID + "/backupProtectableItems?api-version=2023-02-01&$filter=backupManagementType eq 'AzureIaasVM'");

                protectedItemRequest.Method = "GET";
                protectedItemRequest.PreAuthenticate = true;
                protectedItemRequest.Headers.Add("Authorization", "Bearer " + authToken.AccessToken);
                protectedItemRequest.Accept = "application/json";
                using (HttpWebResponse response = (HttpWebResponse)protectedItemRequest.GetResponse())
                {
                    using (StreamReader outputReader = new StreamReader(response.GetResponseStream()))
                    {
                        var responseString = outputReader.ReadToEnd();
                        // The whole response body is written to the debug log.
                        log4.Debug($"Unprotected Systems: {responseString}");
                        var jsonVaultResult = (JObject)JsonConvert.DeserializeObject(responseString);
                        JArray items = (JArray)jsonVaultResult["value"];
                        foreach (var value in items)
                        {
                            JObject valueJobj = (JObject)value;
                            JObject properties = (JObject)valueJobj["properties"];
                            string friendlyName = ((JValue)properties["friendlyName"]).Value.ToString();
                            // The resource name comes from the item's top-level name, while the
                            // friendly name and state come from its properties. Callers match the
                            // ignore list and dictionary keys on the resource name.
                            string resourceName = ((JValue)valueJobj["name"]).Value.ToString();
                            string protString = ((JValue)properties["protectionState"]).Value.ToString();

                            AzureProtectableItem api = new AzureProtectableItem();
                            api.FriendlyName = friendlyName;
                            api.ResourceName = resourceName;
                            api.ProtectionState = protString;
                            
                            unprotectedMachines.Add(api);
                            log4.Debug($"Found unprotected system: {friendlyName} {resourceName} {protString}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("AzureBackup unprotected items ", e);
            }
            return unprotectedMachines;
        }

        /// <summary>
        /// Maps each job key to its last backup status across all subscriptions and vaults. It
        /// returns an empty map when no token is obtained, and a token error is caught and logged.
        /// </summary>
        public Dictionary<string, string> getAllJobs(string tenantID, string appID, string clientSecret)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                // 2. check if we have valid cached credentials (Client Credential Grant type)
                if (AZTokenRefresher.aquireNewToken(authToken))
                {
                    authToken = AZTokenRefresher.refreshToken("https://management.azure.com/.default", tenantID, appID, clientSecret);
                }
                if (authToken != null)
                {
                    // 3. get subscriptions
                    var subscriptions = getSubscriptions();
                    foreach (string subscription in subscriptions)
                    {
                            // get all vaults of each subscription
                            var vaults = getVaults(subscription);
                        foreach (string vault in vaults)
                        {
                            var protItems = getProtectedItems(vault);
                            foreach(var protItem in protItems)
                            {
                                // The first vault to report a key supplies its status; the same
                                // key in later vaults is ignored.
                                if(!result.ContainsKey(protItem.Key))
                                {
                                    result.Add(protItem.Key, protItem.Value.LastBackupState);
                                }
                            }
                        } 
                    }
                }
                
            }
            catch(Exception e)
            {
                log4.Debug("AzureBackup getJobs ", e);
            }
            return result;
        }

        /// <summary>
        /// Follows the same walk as getAllJobs, but over protectable items, mapping resource name
        /// to protection state with the first occurrence winning.
        /// </summary>
        public Dictionary<string, string> getUnprotectedMachines(string tenantID, string appID, string clientSecret)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                // 2. check if we have valid cached credentials (Client Credential Grant type)
                if (AZTokenRefresher.aquireNewToken(authToken))
                {
                    authToken = AZTokenRefresher.refreshToken("https://management.azure.com/.default", tenantID, appID, clientSecret);
                }
                if (authToken != null)
                {
                    // 3. get subscriptions
                    var subscriptions = getSubscriptions();
                    foreach (string subscription in subscriptions)
                    {
                        // get all vaults of each subscription
                        var vaults = getVaults(subscription);
                        foreach (string vault in vaults)
                        {
                            var protItems = getUnprotectedItems(vault);
                            foreach (var protItem in protItems)
                            {
                                if (!result.ContainsKey(protItem.ResourceName))
                                {
                                    result.Add(protItem.ResourceName, protItem.ProtectionState);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                log4.Debug("AzureBackup getJobs ", e);
            }
            return result;
        }
    }

    /// <summary>
    /// A plain holder for one protected backup item. Every string defaults to empty and the date
    /// defaults to DateTime.MinValue.
    /// </summary>
    public class AzureProtectedItem
    {
        private string containerName = string.Empty;
        public string ContainerName
        {
            get
            {
                return containerName;
            }
            set
            {
                containerName = value;
            }
        }
        private string friendlyName = string.Empty;
        public string FriendlyName
        {
            get
            {
                return friendlyName;
            }
            set
            {
                friendlyName = value;
            }
        }
        private string protectionState = string.Empty;
        public string ProtectionState
        {
            get
            {
                return protectionState;
            }
            set
            {
                protectionState = value;
            }
        }
        private string lastBackupState = string.Empty;
        public string LastBackupState
        {
            get
            {
                return lastBackupState;
            }
            set
            {
                lastBackupState = value;
            }
        }
        /// <summary>
        /// MinValue also marks a backup time that was absent or could not be parsed;
        /// getAzureBackupFuncs omits backDateStr when it sees this value.
        /// </summary>
        private DateTime lastBackupDate = DateTime.MinValue;
        public DateTime LastBackupDate
        {
            get
            {
                return lastBackupDate;
            }
            set
            {
                lastBackupDate = value;
            }
        }
    }
    /// <summary>
    /// A plain holder for one protectable item. ResourceName is the value matched against the
    /// ignore list and used as the key in getUnprotectedMachines.
    /// </summary>
    public class AzureProtectableItem
    {
        private string resourceName = string.Empty;
        public string ResourceName
        {
            get
            {
                return resourceName;
            }
            set
            {
                resourceName = value;
            }
        }
        private string friendlyName = string.Empty;
        public string FriendlyName
        {
            get
            {
                return friendlyName;
            }
            set
            {
                friendlyName = value;
            }
        }
        private string protectionState = string.Empty;
        public string ProtectionState
        {
            get
            {
                return protectionState;
            }
            set
            {
                protectionState = value;
            }
        }

    }
}
