/*
 * Talks to Microsoft Graph for the agent: it gets or reuses an app token, reads open
 * service-health issues and per-service health overviews, and turns them into a Result with a
 * state, structured values and a text report. getOffice365HealthInformation drives the full check,
 * and getServicesRemoteData returns only service ids with their status; both go through the
 * private getServiceStatus. The token is kept in the instance between calls, and accessDenied is a
 * flag that getServiceStatus raises on an HTTP 401 and the full check reads right afterwards.
 */
using log4net;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.OCC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using QuaneVex.Agents.Helpers.RestAPI.AzureAD;

namespace QuaneVex.Agents.Office365ServiceHealthAgent {
    public class Office365ServiceFuncs {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Office365ServiceHealthAgent));

        /// <summary>
        /// Cached across calls on this instance and replaced only when
        /// AZTokenRefresher.aquireNewToken returns true for the current value. Every Graph request
        /// reads AccessToken from it.
        /// </summary>
        private AuthenticationResult authToken;
        /// <summary>
        /// Set only by getServiceStatus on a 401 reply. getOffice365HealthInformation resets it
        /// before each fetch so that an earlier denial does not linger.
        /// </summary>
        private bool accessDenied = false;

        /// <summary>
        /// Fills the passed result and returns it. Login and API problems set Critical and add a
        /// marker value (credErr, tenantErr, appIDErr, rightsErr, noSVCs or unknownErr). A clean
        /// run adds a services block, up to ten incidents and the ignored-service names. In every
        /// case the text built in sb becomes result.Message.
        /// </summary>
        public Result getOffice365HealthInformation(string tenantID, string appID, string clientSecret, string ignoredServicesRAW, Result result) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Office 365 Service Health");
            sb.AppendLine("---------------------------------------------------");

            // Ids listed here are still fetched from Graph, but they are skipped in the checks and
            // shown in the report's ignored section.
            List<string> ignoredServices = OCCRemoteListParser.parseRemoteList(ignoredServicesRAW);



            //Check Azure AD login
            try {
                //Check for expiration!
                if (AZTokenRefresher.aquireNewToken(authToken)) {
                    // The .default scope asks for the application permissions already granted to
                    // the app on Graph, instead of naming single permissions.
                    authToken = AZTokenRefresher.refreshToken("https://graph.microsoft.com/.default", tenantID, appID, clientSecret);
                }

                // A null token without an exception counts as bad credentials and gets the same
                // credErr marker as the generic catch branch.
                if (authToken == null) {
                    sb.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");

                    result.State = ResultState.Critical;
                    result.addValue("credErr", new ResultValue(ResultState.Critical));
                }
            } catch (Exception ex) {

                // The inner exception's message is preferred when present, and the phrase checks
                // below run on whichever message is chosen.
                string exMessage = ex.Message;
                if (ex.InnerException != null) {
                    try {
                        exMessage = ex.InnerException.Message;
                    } catch (Exception) {

                    }
                }


                // The error is classified by substrings of the message. A tenant hint yields
                // tenantErr, a message naming both the application identifier and the directory
                // yields appIDErr, and anything else falls back to credErr. Every branch sets
                // Critical, which skips the service check below.
                if (exMessage.Contains("Check to make sure you have the correct tenant ID")) {
                    sb.AppendLine("--ERROR: Login was not possible! The tenant ID seems to be incorrect!");
                    result.State = ResultState.Critical;
                    result.addValue("tenantErr", new ResultValue(ResultState.Critical));
                } else if (exMessage.Contains("was not found in the directory") && exMessage.Contains("Application with identifier")) {
                    sb.AppendLine("--ERROR: Login was not possible! The application ID seems to be incorrect!");
                    result.State = ResultState.Critical;
                    result.addValue("appIDErr", new ResultValue(ResultState.Critical));
                } else {
                    sb.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                    result.State = ResultState.Critical;
                    result.addValue("credErr", new ResultValue(ResultState.Critical));

                }
            }


            //Get service info
            if ( result.State == ResultState.Ok) {
                // Runs only while the state passed in is still Ok, so any login failure above
                // leaves the result with just its error marker and message.
                try {
                    // Collects every returned service id, ignored or not, so the ignored section
                    // lists only ignored ids that Graph actually reported.
                    List<string> avaliableServices = new List<string>();

                    accessDenied = false;
                    // getServiceStatus handles its own errors and returns whatever it collected.
                    // An empty list here therefore leads to the noSVCs branch, unless a 401 raised
                    // accessDenied.
                    List<Office365Service> services = this.getServiceStatus(tenantID, true);

                    if (accessDenied) {
                        result.State = ResultState.Critical;
                        sb.AppendLine("--ERROR: Access denied to the Office365 service api! Please make sure that the given application has the required rights assigned!");
                        result.addValue("rightsErr", new ResultValue(ResultState.Critical));

                    } else {
                        int goodSVCs = 0;
                        int checkedSVCs = 0;

                        List<ResultValue> svcValues = new List<ResultValue>();
                        int incidentCount = 0;

                        foreach (Office365Service o in services) {
                            if (!avaliableServices.Contains(o.Id)) {
                                avaliableServices.Add(o.Id);
                            }

                            if (!ignoredServices.Contains(o.Id)) {
                                //Validate
                                checkedSVCs++;
                                ResultValue svcVal = new ResultValue();
                                // A service fails when any attached incident is classified as
                                // "incident", and the whole result turns Critical at once.
                                // OverallStatus and OverallStatusText are both filled from the
                                // same Graph status field.
                                if (o.isServiceInError()) {
                                    //Is Error
                                    result.State = ResultState.Critical;
                                    svcVal.addValue("svcState", ResultState.Critical);

                                    sb.AppendLine("---ERROR: " + o.DispName + " state is " + o.OverallStatus + " ( " + o.OverallStatusText +" )!");

                                    foreach (Office365ServiceFeature svcFeature in o.Features) {
                                        // Lists only features whose status is neither
                                        // serviceOperational nor falsePositive. FeatureGroup is
                                        // stored under the key statusStr.
                                        if (svcFeature.Status != "serviceOperational" && svcFeature.Status != "falsePositive") {
                                            ResultValue featureStateVal = new ResultValue();

                                            featureStateVal.addValue("dispName", svcFeature.DispName);
                                            featureStateVal.addValue("status", svcFeature.Status);
                                            featureStateVal.addValue("statusStr", svcFeature.FeatureGroup);

                                            svcVal.addValue("features", featureStateVal);
                                        }
                                    }

                                } else {
                                    //Looks good
                                    goodSVCs++;
                                    svcVal.addValue("svcState", ResultState.Ok);
                                    sb.AppendLine("---OK: " + o.DispName + " state is " + o.OverallStatus + " ( " + o.OverallStatusText + " )!");
                                }

                                // Incident details are capped at ten across all checked services,
                                // while incidentCount keeps counting. With seven incidents on the
                                // first service and five on the second, all seven plus the first
                                // three of the second are added. The per-service inciCnt is not
                                // capped.
                                foreach (KeyValuePair<string, Office365ServiceIncident> incident in o.Incidents) {
                                    if (incidentCount < 10) {
                                        ResultValue incVal = new ResultValue();

                                        incVal.addValue("Title", incident.Value.Title);
                                        incVal.addValue("ID", incident.Value.Id);

                                        // Advisories, matched case-insensitively, are reported as
                                        // Info. Any other classification is reported as Critical
                                        // on the incident value only, without changing the overall
                                        // result state.
                                        if (string.Equals(incident.Value.State, "advisory", StringComparison.OrdinalIgnoreCase)) {
                                            incVal.addValue("status", ResultState.Info);
                                        } else {
                                            incVal.addValue("status", ResultState.Critical);
                                        }

                                        incVal.addValue("statusStr", incident.Value.StateStr);
                                        incVal.addValue("svcName", incident.Value.SvcName);
                                        // RelevantTime is formatted with DateTime.ToString, so the
                                        // text follows the current culture.
                                        incVal.addValue("lastUpdate", incident.Value.RelevantTime.ToString());

                                        result.addValue("incidents", incVal);
                                    }

                                    incidentCount++;

                                }


                                svcVal.addValue("inciCnt", o.Incidents.Count);
                                svcVal.addValue("overallStatus", o.OverallStatus);
                                svcVal.addValue("overallStatusStr", o.OverallStatusText);
                                svcVal.addValue("svcId", o.Id);
                                svcVal.addValue("svcName", o.DispName);

                                svcValues.Add(svcVal);
                            }
                        }


                        // With at least one checked service, the group state is Critical unless
                        // every checked entry was good: three checked and two good gives Critical,
                        // three of three gives Ok. Each entry is counted either as good or as
                        // failing, so this amounts to whether any failing service was seen.
                        if (svcValues.Count > 0) {
                            ResultValue servicesVal = null;

                            if (goodSVCs != svcValues.Count) {
                                result.State = ResultState.Critical;
                                

                                servicesVal = new ResultValue(ResultState.Critical);
                            } else {
                                servicesVal = new ResultValue(ResultState.Ok);
                            }

                            servicesVal.addValue("succCnt", goodSVCs);
                            // Every service entry is added under the shared key items, in the
                            // order Graph returned the services.
                            svcValues.ForEach(delegate (ResultValue item) {
                                servicesVal.addValue("items", item);
                            });

                            result.addValue("services", servicesVal);

                        } else {
                            // Reached when Graph returned nothing, when the fetch failed with
                            // something other than a 401, or when every returned service is on the
                            // ignore list.
                            result.addValue("noSVCs", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;

                            sb.AppendLine("--ERROR: No services found/checked!! Please make sure all entered parameters are correct!");
                        }

                        // Shows only ids present both in the ignore list and in the fetched
                        // services; ignored names that Graph did not return are left out.
                        if (ignoredServices.Count > 0) {
                            sb.AppendLine("Ignored services");
                            sb.AppendLine("----------------------------------------");
                            foreach (string avaliableSvc in avaliableServices) {
                                if (ignoredServices.Contains(avaliableSvc)) {
                                    ResultValue val = new ResultValue(ResultState.Info);
                                    val.addValue("name", avaliableSvc);


                                    result.addValue("ignSvcInfo", val);

                                    sb.AppendLine("-----------Job: " + avaliableSvc);
                                }
                            }
                        }

                    }
                } catch (Exception ex) {
                    // Any exception while evaluating the services is logged at error level and
                    // reported as unknownErr with state Critical.
                    result.State = ResultState.Critical;
                    log4.Error("Office365 service failure", ex);

                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    sb.AppendLine("--An unknown error occured during the execution of our Office365 service check");
                }
            }


            // Set on every path, including login failures, so the message always begins with the
            // report header lines.
            result.Message = sb.ToString();

            return result;
        }

        /// <summary>
        /// Maps each service id to its status text for remote lookups, without reading incidents. A
        /// null token gives an empty dictionary. Exceptions from the token refresh are not caught
        /// here and reach the caller. On a repeated id the first status is kept.
        /// </summary>
        public Dictionary<string, string> getServicesRemoteData(string tenantID, string appID, string clientSecret) {
            Dictionary<string, string> services = new Dictionary<string, string>();


            //Check for expiration!
            if (AZTokenRefresher.aquireNewToken(authToken)) {
                authToken = AZTokenRefresher.refreshToken("https://graph.microsoft.com/.default", tenantID, appID, clientSecret);
            }

            if (authToken != null) {
                List<Office365Service> svcs = this.getServiceStatus(tenantID, false);

                foreach (Office365Service svc in svcs) {
                    if (!services.ContainsKey(svc.Id)) {
                        services.Add(svc.Id, svc.OverallStatusText);
                    }
                }
            }


            return services;
        }

        /// <summary>
        /// Builds the service list from Graph, and needs authToken to be non-null. With
        /// checkMessages it first reads the open issues, groups them by the service name each issue
        /// carries, then matches every health overview to its group by the overview's service name,
        /// not its id. Without checkMessages it reads only the overviews. Any failure is logged at
        /// debug level and the services gathered so far are returned; an HTTP 401 also sets
        /// accessDenied.
        /// </summary>
        private List<Office365Service> getServiceStatus(string tenantID, bool checkMessages) {
            List<Office365Service> services = new List<Office365Service>();

            Dictionary<string, List<Office365ServiceIncident>> incidents = new Dictionary<string, List<Office365ServiceIncident>>();

            try {
                if (checkMessages) {
                    // The $filter keeps only issues whose endDateTime is null, so only issues
                    // without an end time are returned.
                    var request = (HttpWebRequest)WebRequest.Create("https://graph.microsoft.com/v1.0/admin/serviceAnnouncement/issues?$filter=endDateTime eq null");

                    request.Method = "GET";
                    request.PreAuthenticate = true;
                    request.Headers.Add("Authorization", "Bearer " + authToken.AccessToken);
                    request.Accept = "application/json";

                    using (var response = (HttpWebResponse)request.GetResponse()) {
                        using (System.IO.StreamReader r = new System.IO.StreamReader(response.GetResponseStream())) {
                            string resultString = r.ReadToEnd();

                            // Graph wraps the list in a value array. A response without it makes
                            // the loop throw, which ends in the catch below with no services at
                            // all.
                            var values = (JArray)JObject.Parse(resultString)["value"];


                            foreach (JObject o in values) {
                                Office365ServiceIncident incident = new Office365ServiceIncident();

                                //v1.0 incident
                                incident.Title = (((JValue)o["title"]).Value).ToString();
                                // State takes the issue's classification and StateStr its progress
                                // status. isServiceInError and the filters further down depend on
                                // these two meanings.
                                incident.StateStr = (((JValue)o["status"]).Value).ToString();
                                incident.State = (((JValue)o["classification"]).Value).ToString();
                                incident.Id = (((JValue)o["id"]).Value).ToString();

                                //old specific value (not always available) OR new generic field
                                try {
                                    // An issue whose service field is missing or null is skipped
                                    // entirely, because it could not be grouped under a service.
                                    incident.SvcName = (((JValue)o["service"]).Value).ToString();
                                } catch (Exception) {
                                    continue;
                                }

                                //old specific value (not always available) OR new generic field
                                try {
                                    // If feature is missing, both fields stay empty. If only
                                    // featureGroup is missing, the feature name is still kept.
                                    incident.FeatureName = (((JValue)o["feature"]).Value).ToString();
                                    incident.FeatureGroup = (((JValue)o["featureGroup"]).Value).ToString();
                                } catch (Exception) {
                                }

                                try {
                                    // With the filter above, the end time is normally null, so
                                    // RelevantTime usually falls back to lastModifiedDateTime.
                                    // That fallback is also used when the end time cannot be read
                                    // or parsed.
                                    var endDateTime = (((JValue)o["endDateTime"]).Value);

                                    if (endDateTime != null) {
                                        incident.RelevantTime = DateTime.Parse(endDateTime.ToString());
                                    } else {
                                        incident.RelevantTime = DateTime.Parse((((JValue)o["lastModifiedDateTime"]).Value).ToString());
                                    }

                                } catch (Exception) {
                                    incident.RelevantTime = DateTime.Parse((((JValue)o["lastModifiedDateTime"]).Value).ToString());
                                }




                                if (!incidents.ContainsKey(incident.SvcName)) {
                                    incidents.Add(incident.SvcName, new List<Office365ServiceIncident>() { incident });
                                } else {
                                    incidents[incident.SvcName].Add(incident);
                                }
                            }
                        }
                    }

                }


                var reqHealth = (HttpWebRequest)WebRequest.Create("https://graph.microsoft.com/v1.0/admin/serviceAnnouncement/healthOverviews/");

                reqHealth.Method = "GET";
                reqHealth.PreAuthenticate = true;
                reqHealth.Headers.Add("Authorization", "Bearer " + authToken.AccessToken);
                reqHealth.Accept = "application/json";

                using (var response = (HttpWebResponse)reqHealth.GetResponse()) {
                    using (System.IO.StreamReader r = new System.IO.StreamReader(response.GetResponseStream())) {
                        string resultString = r.ReadToEnd();

                        var values = (JArray)JObject.Parse(resultString)["value"];


                        foreach (JObject o in values) {

                            if (checkMessages) {
                                Office365Service service = new Office365Service();


                                service.Id = (((JValue)o["id"]).Value).ToString();
                                // DispName comes from the overview's service field, the same name
                                // used to group issues, so it is the join key for incidents.
                                service.DispName = (((JValue)o["service"]).Value).ToString();
                                service.OverallStatus = (((JValue)o["status"]).Value).ToString();
                                service.OverallStatusText = (((JValue)o["status"]).Value).ToString();
                                if (checkMessages) {

                                    if (incidents.ContainsKey(service.DispName)) {
                                        foreach (Office365ServiceIncident incident in incidents[service.DispName]) {
                                            // Issues that are restored, have a published
                                            // post-incident review or are false positives are kept
                                            // out of Incidents, so they cannot make the service
                                            // fail. For example, a restored issue classified as
                                            // incident still leaves isServiceInError false.
                                            if (incident.StateStr != "serviceRestored" && incident.StateStr != "postIncidentReviewPublished" && incident.StateStr != "falsePositive") {
                                                service.Incidents.Add(incident.Id, incident);
                                            }

                                            // A feature entry is created for every grouped issue,
                                            // filtered or not. The report later drops those whose
                                            // status is serviceOperational or falsePositive.
                                            Office365ServiceFeature feature = new Office365ServiceFeature();
                                            feature.DispName = incident.FeatureName;
                                            feature.Status = incident.State;
                                            feature.FeatureGroup = incident.FeatureGroup;

                                            service.Features.Add(feature);
                                        }
                                    }
                                }


                                services.Add(service);
                            } else {
                                Office365Service service = new Office365Service();


                                service.Id = (((JValue)o["id"]).Value).ToString();
                                service.DispName = (((JValue)o["service"]).Value).ToString();
                                service.OverallStatus = (((JValue)o["status"]).Value).ToString();
                                service.OverallStatusText = (((JValue)o["status"]).Value).ToString();

                                services.Add(service);
                            }

                        }
                    }
                }
            } catch (WebException webEx) when (webEx.Response is HttpWebResponse response) {
                log4.Debug("Office365 service communication webEx", webEx);


                // Only a 401 reply marks access as denied. Other HTTP errors are just logged,
                // leaving the caller with a shorter or empty list.
                if (response.StatusCode == HttpStatusCode.Unauthorized) {
                    accessDenied = true;
                }
            } catch (Exception ex) {
                // Failures that are not HTTP error replies, such as network or JSON errors, are
                // logged at debug level only.
                log4.Debug("Office365 service communication ", ex);
            }



            return services;
        }
    }
}
