using log4net;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agent.Manager;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Client.MAV.Sophos
{

    /// <summary>
    /// One instance keeps one cached token and one partner identity. The token is checked on every
    /// call against whichever client ID and secret are passed, but partnerID and the tenant flag
    /// are set only once, so results for a second set of credentials on the same instance would
    /// still carry the first identity's partner ID and headers.
    /// </summary>
    public class ManagedSophos
    {
        /// <summary>
        /// Download source for the thin installer; install fetches it through FileDownload and
        /// copies the result into the temp folder as SophosSetup.exe.
        /// </summary>
        private const string SOPHOS_THIN_INSTALLER = "https://downloads.vendor.example/download/tools/SophosSetup.exe";

        /// <summary>
        /// Bearer token shared by every API call. It is null until the first successful login and
        /// is replaced only when refreshAuthData finds it missing or past its ExpiryDate.
        /// </summary>
        private LoginToken token;
        /// <summary>
        /// Filled by detectPartnerID. While it is empty, refreshAuthData retries detection on every
        /// call and getTenants returns an empty list.
        /// </summary>
        private string partnerID=string.Empty;
        /// <summary>
        /// Regional API host from the whoami reply; it is set only when the identity is a tenant,
        /// and then becomes the ApiURL of the single tenant entry.
        /// </summary>
        private string tenantAPIHost = string.Empty;
        /// <summary>
        /// True when whoami reports idType "tenant". It makes getTenants return one entry and stops
        /// executeAPICall from adding the X-Partner-ID header. Nothing resets it to false.
        /// </summary>
        private bool isIDTenant = false;

        /// <summary>
        /// Shared by all instances; every failure path in this class logs at Debug level only.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ManagedSophos));

        /// <summary>
        /// OAuth token endpoint; refreshAuthData posts the client-credentials form body here.
        /// </summary>
        private const string API_TOKEN_URL = "https://id.sophos.com/api/v2/oauth2/token";
        /// <summary>
        /// Identity endpoint read by detectPartnerID. It is called without a tenant ID, and because
        /// its path lacks "partner/v1" no partner header is added.
        /// </summary>
        private const string API_PARTNER_ID_URL = "https://api.central.sophos.com/whoami/v1";
        /// <summary>
        /// Partner tenant list, paged with page and pageTotal query values. Its path contains
        /// "partner/v1", which makes executeAPICall add X-Partner-ID for partner identities.
        /// </summary>
        private const string API_TENANTS_URL = "https://api.central.sophos.com/partner/v1/tenants";

        // INSTALLATION


        public Int32 install(string customerToken, string mgmtServer, string productString, IContainerLink link)
        {
            // create a folder in appdata for the sophos temp files ... to make sure that we have enough rights there for cleanup ...
            string tempFolder = Path.Combine(PathTools.getDataFolder(), "SOPHOS");

            // 0: successful, 
            // -1 Download failed,
            // -2 Installation failed,
            // -5 Setup is already running

            int result = 0;

            // A running setup process means another install is in progress, so -5 is returned and
            // the download and copy below, which overwrite SophosSetup.exe in the shared temp
            // folder, are skipped.
            if (IsSetupRunning())
            {
                result = -5;
                log4.Debug("Setup is already running");

            }
            else
            {
                // 1. download setup file
                try
                {
                    // check if dir exits
                    if (!Directory.Exists(tempFolder))
                    {
                        // A creation failure is only logged. The download still runs, the copy
                        // into the missing folder then fails, no file exists afterwards, and the
                        // result becomes -1.
                        Directory.CreateDirectory(tempFolder);
                    }


                }
                catch (Exception e)
                {
                    log4.Debug("Error creating SOPHOS directory in ProgramData", e);
                }
                // set path and download the file
                string localDownloadPath = Path.Combine(tempFolder, @"SophosSetup.exe");
                // Set only when a setup file exists after the download and is at least 20000 bytes
                // long; it alone decides whether step 2 runs.
                bool doInstall = false;

                try
                {
                    // Blocks this thread until one of the two download callbacks runs, turning the
                    // asynchronous download into a synchronous step.
                    ManualResetEvent wait = new ManualResetEvent(false);

                    // File depot host supplied by the container link and passed on as
                    // filedepotHost to the download helper.
                    string filedepot = link.findFiledepot();
                    
                   // Both callbacks end in wait.Set(), so WaitOne returns whether the download
                   // succeeds or fails. The 24-hour span is passed to the helper unchanged.
                   FileDownload.Instance.download(SOPHOS_THIN_INSTALLER, TimeSpan.FromHours(24),(file) =>
                    {
                        try
                        {
                            // Overwrites any earlier copy. A copy error is only logged, and the
                            // file is then judged by the existence and size checks that run after
                            // WaitOne.
                            File.Copy(file, localDownloadPath, true);
                        }
                        catch (Exception e2)
                        {
                            log4.Debug("ManagedSOPHOS copy setup",e2);
                        }
                        wait.Set();

                    }, ex =>
                    {
                        log4.Debug("ManagedSOPHOS download failed", ex);
                        wait.Set();
                    },
                    filedepotHost: filedepot);

                    // Waits with no timeout; the checks below run only after a callback has
                    // signalled.
                    wait.WaitOne();

                    // check if file exists
                    if (!File.Exists(localDownloadPath))
                    {
                        log4.Debug("skipped due to file exists");
                        // No setup file after the download maps to the download-failure code.
                        result = -1;
                    }
                    else
                    {

                        FileInfo fInfo = new FileInfo(localDownloadPath);
                        // A file under 20000 bytes is not run: doInstall stays false and result
                        // keeps its value of 0.
                        if (fInfo.Length < 20000)
                        {
                            log4.Debug("skipped due to size");
                        }
                        else
                        {
                            doInstall = true;
                        }

                    }
                }
                catch (Exception e)
                {
                    log4.Debug("Error downloading SOPHOS setup to folder", e);
                    // Any exception around the download, including one from findFiledepot, maps to
                    // -1 and skips the installation.
                    result = -1;
                }
                log4.Debug("doInstall: " + doInstall.ToString());

                if (doInstall)
                {
                    // 2. start the installation process
                    try
                    {
                        // --quiet --customertoken="<token>" --epinstallerserver="<server>" --products="antivirus"
                        using (Process SophosSetup = new Process())
                        {

                            // Builds the silent install command line with the token, server and
                            // product values each wrapped in double quotes. Standard output is
                            // redirected and the working directory is the temp folder, so files
                            // the installer writes next to itself land there.
                            ProcessStartInfo info = new ProcessStartInfo(localDownloadPath, "--quiet --customertoken=\"" + customerToken
                                + "\" --epinstallerserver=\"" + mgmtServer
                                + "\" --products=\"" + productString + "\"")
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardOutput = true,
                                WorkingDirectory = tempFolder
                            };

                            SophosSetup.StartInfo = info;
                            SophosSetup.Start();
                            log4.Debug("started process");

                            // Draining the redirected output before WaitForExit keeps the child
                            // from blocking on a full output pipe, which would otherwise leave
                            // both processes waiting on each other.
                            SophosSetup.StandardOutput.ReadToEnd();
                            SophosSetup.WaitForExit();
                            // The installer's own exit code becomes the result, so 0 and any other
                            // code it returns pass through without being mapped to the negative
                            // codes.
                            result = SophosSetup.ExitCode;

                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Error installing SOPHOS setup", e);
                        // Failing to start or wait for the process, for example when the file
                        // cannot be executed, maps to -2.
                        result = -2;

                    }
                }

            }


            // Single exit point; every branch above only assigns result.
            return result;

        }

        /// <summary>
        /// Looks up processes named SophosSetup, a name given without the .exe extension. Any error
        /// in the lookup is logged and counts as not running, so install goes ahead.
        /// </summary>
        private bool IsSetupRunning()
        {
            bool result = false;

            try
            {
                result = Process.GetProcessesByName("SophosSetup").Length != 0;
            }
            catch (Exception e)
            {
                log4.Debug("Check if setup is running failed", e);
            }

            return result;
        }

        /// <summary>
        /// Reads the whoami identity once a token exists. It stores id as partnerID and, for tenant
        /// identities, sets isIDTenant and the dataRegion host. Any failed call or missing field
        /// throws inside the try and is logged; partnerID then stays empty, so refreshAuthData
        /// tries again on its next call.
        /// </summary>
        private void detectPartnerID()
        {
            try
            {
                // invoke for partnerID with token!
                string partnerJson = executeAPICall(API_PARTNER_ID_URL, string.Empty, false, string.Empty);
                log4.Debug("Partner json: " + partnerJson);

                // parse data and safe token + expiration date
                JObject json = JObject.Parse(partnerJson);
                // Assigned before the idType check, so a reply with an id but no idType still sets
                // partnerID and is then handled as a partner.
                partnerID = ((JValue)json["id"]).Value.ToString();
                // determine if tenant
                if (((JValue)json["idType"]).Value.ToString() == "tenant")
                {
                    // Set before apiHosts is read, so a tenant reply without dataRegion still
                    // counts as a tenant but leaves tenantAPIHost empty.
                    this.isIDTenant = true;
                    // grab the dataRegion URL property
                    this.tenantAPIHost = ((JValue)json["apiHosts"]["dataRegion"]).Value.ToString();
                }
            }
            catch (Exception e)
            {
                log4.Debug("Managed Sophos, partnerID failed", e);
            }
     
        }

        /// <summary>
        /// Makes sure a bearer token is present. It logs in with client credentials when none is
        /// cached or the cached one has expired, then resolves the partner identity if it is still
        /// unknown. Nothing is returned: callers read the token and partner fields afterwards, and
        /// a failed login leaves the previous token, or null, in place.
        /// </summary>
        private void refreshAuthData(string clientID, string clientSecret)
        {

            bool doRefresh = false;

            if (token != null)
            {
                // Refreshes only once expiry has passed, with no margin before it. Example: a
                // token issued at 10:00:00 with expires_in 1140 is reused until 10:19:00.
                if (DateTime.Now.CompareTo(token.ExpiryDate) > 0)
                {
                    doRefresh = true;
                }
            }
            else
            {
                doRefresh = true;
            }

            if (doRefresh)
            {

                try
                {
                    // https://id.sophos.com/api/v2/oauth2/token
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(API_TOKEN_URL);

                    // Set the Method and ContentType of the WebRequest.
                    // build the POST data
                    string allPostData;
                    // Form body for the client-credentials grant with scope token; the ID and
                    // secret are appended as given.
                    allPostData = "grant_type=client_credentials";
                    allPostData = allPostData + "&client_id=" + clientID;
                    allPostData = allPostData + "&client_secret=" + clientSecret;
                    allPostData = allPostData + "&scope=token";

                    // convert the POST data into a good format

                    byte[] byteArray = Encoding.ASCII.GetBytes(allPostData);

                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    // ContentLength must match the ASCII bytes written to the request stream
                    // below.
                    request.ContentLength = byteArray.Length;


                    // transfer the POST data via the stream object
                    using (Stream dataStream = request.GetRequestStream())
                    {
                        dataStream.Write(byteArray, 0, byteArray.Length);
                    }


                    // Stays empty if the body is empty, in which case nothing is parsed and the
                    // previous token is kept.
                    string responseText = string.Empty;
                    // Any HTTP error status throws a WebException here, and the outer catch logs
                    // it and keeps the previous token.
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            responseText = reader.ReadToEnd();
                        }
                    }

                    // API response: {"access_token":"...","id_token":"...","token_type":"Bearer","expires_in":1140}

                    if (!string.IsNullOrEmpty(responseText))
                    {
                        JObject json = JObject.Parse(responseText);
                        // A missing access_token or expires_in throws here, and the outer catch
                        // discards the whole reply, keeping the previous token.
                        string tokenData = ((JValue)json["access_token"]).Value.ToString();
                        string expiryDate = ((JValue)json["expires_in"]).Value.ToString();
                        LoginToken loginToken = new LoginToken();
                        loginToken.AccessToken = tokenData;
                        try
                        {
                            // expires_in counts seconds from now in local time, e.g. 1140 gives an
                            // expiry 19 minutes ahead. A non-numeric value is ignored and
                            // ExpiryDate keeps whatever a new LoginToken starts with.
                            loginToken.ExpiryDate = DateTime.Now.AddSeconds(int.Parse(expiryDate));
                        }
                        catch (Exception)
                        {

                        }
                        // check if there is an login error
                        try
                        {
                            // Replies without errorCode throw on the null lookup and are skipped
                            // silently. The token is stored in either case, even when an error
                            // code other than "success" is present.
                            if (((JValue)json["errorCode"]).Value.ToString() != "success")
                            {
                                log4.Debug("Login error code: " + ((JValue)json["message"]).Value.ToString());
                            }
                        }
                        catch (Exception)
                        {

                        }

                        // Every later executeAPICall, including the retry paths, uses this value.
                        this.token = loginToken;
                    }

                }
                catch (Exception e)
                {
                    log4.Debug("Managed Sophos, login token", e);
                }

            }

            // detect the partnerID after a valid refresh
            if ((token != null)&&(string.IsNullOrEmpty(partnerID)))
            {
                // Runs after any refresh attempt, successful or not, as long as some token exists.
                // Once partnerID is set, this instance never calls it again.
                this.detectPartnerID();


            }
        }
        #region list entities
        /// <summary>
        /// Lists the tenants the credentials can reach. A tenant identity yields one entry built
        /// from the cached whoami data; a partner identity pages through the partner tenant
        /// endpoint. An unknown partnerID gives an empty list, and a failure part way through
        /// returns the tenants gathered so far.
        /// </summary>
        public List<Tenant> getTenants(string clientID, string clientSecret)
        {
            refreshAuthData(clientID, clientSecret);

            List<Tenant> tenants = new List<Tenant>();

            if (!string.IsNullOrEmpty(partnerID))
            {

                try
                {
                    if (isIDTenant)
                    {
                        // simple add the partner as a tenant 

                        Tenant t = new Tenant();
                        // The tenant's data-region host becomes ApiURL, and its ID is used for
                        // both Id and Name.
                        t.ApiURL = this.tenantAPIHost;
                        t.Id = partnerID;
                        t.Name = partnerID;

                        tenants.Add(t);
                    }
                    else
                    {
                        // Page numbers start at 1: the loop increments before each request, then
                        // overwrites currentPage with the server's pages.current.
                        int currentPage = 0;
                        int totalPages = 0;

                        do
                        {
                            string responseText = string.Empty;
                            currentPage = currentPage + 1;
                            // The first request sends only pageTotal=true; later ones add page=N.
                            if (currentPage == 1)
                            {
                                responseText = executeAPICall(API_TENANTS_URL + "?pageTotal=true", string.Empty, false, string.Empty);
                            }
                            else
                            {
                                responseText = executeAPICall(API_TENANTS_URL + "?page=" + currentPage.ToString() + "&pageTotal=true", string.Empty, false, string.Empty);
                            }

                            // There is no retry here, so an empty reply makes Parse throw and ends
                            // the whole listing in the catch below.
                            JObject json = JObject.Parse(responseText);
                            // The server's current and total values drive the stop test. Example:
                            // with total 3, pages 1, 2 and 3 are requested, and the loop ends when
                            // current equals 3.
                            currentPage = int.Parse(((JValue)json["pages"]["current"]).Value.ToString());
                            totalPages = int.Parse(((JValue)json["pages"]["total"]).Value.ToString());

                            // add tenant entries to the list
                            foreach (JObject tenantJSON in json["items"])
                            {
                                Tenant t = new Tenant();
                                // Tenant.parseAPIData maps each item's fields.
                                t.parseAPIData(tenantJSON);

                                tenants.Add(t);
                            }

                        } while (currentPage != totalPages);
                    }

            }
            catch (Exception e)
                {
                    log4.Debug("Managed Sophos, get Tenants", e);
                }
            }

            return tenants;
        }

        /// <summary>
        /// Lists all endpoints of one tenant from the given URL, sending tenantID as X-Tenant-ID.
        /// Pages are chained by passing pages.nextKey back as pageFromKey. An empty first or later
        /// reply triggers one 10-second wait, a token refresh and a retry. If the retry is also
        /// empty, Parse throws and the endpoints read so far are returned.
        /// </summary>
        public List<Endpoint> getEndpointsForTenant(string clientID, string clientSecret, string url, string tenantID)
        {
            refreshAuthData(clientID, clientSecret);

            List<Endpoint> endpoints = new List<Endpoint>();

            try
            {
                string responseText;
                // An empty cursor means "first page" on entry and "no more pages" at the loop
                // test; both uses share this one value.
                string cursor = string.Empty;
                do
                {
                    responseText = string.Empty;
                    if (cursor == string.Empty)
                    {
                        responseText = executeAPICall(url, tenantID, false, string.Empty);

                        log4.Debug("Endpoint JSON: " + responseText);
                        if (string.IsNullOrEmpty(responseText))
                        {
                            // use a reconnect and a timer ...
                            log4.Debug("In Retry Endpoint");
                            // Blocks the caller for 10 seconds before refreshing, so each page
                            // that needs a retry adds that delay.
                            System.Threading.Thread.Sleep(10000);
                            refreshAuthData(clientID, clientSecret);
                            responseText = executeAPICall(url, tenantID, false, string.Empty);
                        }
                    }
                    else
                    {
                        // The cursor is appended as the first query parameter, so url must not
                        // carry a query string of its own.
                        responseText = executeAPICall(url + "?pageFromKey=" + cursor, tenantID, false, string.Empty);
                        if (string.IsNullOrEmpty(responseText))
                        {
                            // use a reconnect and a timer ...
                            log4.Debug("In Retry Endpoint");
                            System.Threading.Thread.Sleep(10000);
                            refreshAuthData(clientID, clientSecret);
                            responseText = executeAPICall(url + "?pageFromKey=" + cursor, tenantID, false, string.Empty);
                        }
                    }

                    JObject json = JObject.Parse(responseText);
                    // retrieve cursor var
                    try
                    {
                        // A missing pages or nextKey entry makes this lookup throw, and the catch
                        // turns that into an empty cursor, which marks the last page.
                        cursor = ((JValue)json["pages"]["nextKey"]).Value.ToString();
                        if (cursor == null)
                        {
                            cursor = string.Empty;
                        }
                    }
                    catch (Exception)
                    {
                        cursor = string.Empty;
                    }
                    

                    // add tenant entries to the list
                    foreach (JObject endpointJSON in json["items"])
                    {
                        Endpoint ep = new Endpoint();
                        // Endpoint.parseAPIData maps each item. A reply without items makes the
                        // foreach throw and ends the listing through the outer catch.
                        ep.parseAPIData(endpointJSON);

                        endpoints.Add(ep);
                    }

                } while (cursor != string.Empty);
                
            }
            catch (Exception e)
            {
                log4.Debug("Managed Sophos, get Endpoints", e);
            }

            return endpoints;
        }


        /// <summary>
        /// Lists a tenant's alerts with the same scheme as getEndpointsForTenant: nextKey feeds
        /// pageFromKey, and each page gets one 10-second retry when the reply is empty.
        /// </summary>
        public List<Alert> getAlertsForTenant(string clientID, string clientSecret, string url, string tenantID)
        {
            refreshAuthData(clientID, clientSecret);

            List<Alert> alerts = new List<Alert>();

            
            try
            {
                string responseText;
                string cursor = string.Empty;
                do
                {
                    responseText = string.Empty;
                    if (cursor == string.Empty)
                    {
                        responseText = executeAPICall(url, tenantID, false, string.Empty);
                        // One retry per page; a second empty reply reaches Parse, which throws and
                        // returns the alerts collected so far.
                        if (string.IsNullOrEmpty(responseText))
                        {
                            // use a reconnect and a timer ...
                            System.Threading.Thread.Sleep(10000);
                            log4.Debug("Retry Sophos alert call");
                            refreshAuthData(clientID, clientSecret);
                            responseText = executeAPICall(url, tenantID, false, string.Empty);
                        }
                    }
                    else
                    {
                        responseText = executeAPICall(url + "?pageFromKey=" + cursor, tenantID, false, string.Empty);
                        if (string.IsNullOrEmpty(responseText))
                        {
                            // use a reconnect and a timer ...
                            log4.Debug("Retry Sophos alert call");
                            System.Threading.Thread.Sleep(10000);
                            refreshAuthData(clientID, clientSecret);
                            responseText = executeAPICall(url + "?pageFromKey=" + cursor, tenantID, false, string.Empty);
                        }
                    }

                    JObject json = JObject.Parse(responseText);
                    // retrieve cursor var
                    try
                    {
                        // An absent or null nextKey ends paging through the catch, as in the
                        // endpoint listing.
                        cursor = ((JValue)json["pages"]["nextKey"]).Value.ToString();
                        if (cursor == null)
                        {
                            cursor = string.Empty;
                        }
                    }
                    catch (Exception)
                    {
                        cursor = string.Empty;
                    }

                    // add tenant entries to the list
                    foreach (JObject alertJSON in json["items"])
                    {
                        Alert al = new Alert();
                        al.parseAPIData(alertJSON);

                        alerts.Add(al);
                    }

                } while (cursor != string.Empty);

            }
            catch (Exception e)
            {
                log4.Debug("Managed Sophos, get alerts", e);
            }

            return alerts;
        }

        /// <summary>
        /// Reads SIEM events under a different paging contract: the reply's has_more flag decides
        /// whether next_cursor is followed, and the cursor goes back as a cursor query value.
        /// Retries and partial results work as in the other list methods.
        /// </summary>
        public List<SIEMEvent> getSIEMEventsForTenant(string clientID,string clientSecret, string url,string tenantID)
        {
            refreshAuthData(clientID,clientSecret);

            List<SIEMEvent> siemEvents = new List<SIEMEvent>();

            try
            {
                string responseText;
                string cursor = string.Empty;
                do
                {
                    responseText = string.Empty;
                    if (cursor == string.Empty)
                    {
                        responseText = executeAPICall(url, tenantID, false, string.Empty);
                        if (string.IsNullOrEmpty(responseText))
                        {
                            // use a reconnect and a timer ...
                            System.Threading.Thread.Sleep(10000);
                            log4.Debug("Retry Sophos SIEM call");
                            refreshAuthData(clientID, clientSecret);
                            responseText = executeAPICall(url, tenantID, false, string.Empty);
                        }
                    }
                    else
                    {
                        // SIEM pages are chained through the cursor query value rather than
                        // pageFromKey.
                        responseText = executeAPICall(url + "?cursor=" + cursor, tenantID, false, string.Empty);
                        if (string.IsNullOrEmpty(responseText))
                        {
                            // use a reconnect and a timer ...
                            log4.Debug("Retry Sophos SIEM call");
                            System.Threading.Thread.Sleep(10000);
                            refreshAuthData(clientID, clientSecret);
                            responseText = executeAPICall(url + "?cursor=" + cursor, tenantID, false, string.Empty);
                        }
                    }

                    /*{
    "has_more": true,
    "next_cursor": "...",
    "current_cursor": "...",
    "items": [
        {
            "headers": "CEF:0|Sophos|Endpoint Protection|10.8.6|OT|Threat_Cleanup_Failure|Low|cat=OT cs1=Malware and associated threats cs1Label=Threat name cs2= cs2Label=Status cs3=13:33:17 2020-05-08 cs3Label=TimeStamp cs4=... cs4Label=Source",
            "pid": "8c31e480-9112-11ea-b23b-df7be2e073b0",
            "rt": "2020-05-08T13:35:06.094+0000",
            "v": "1.0"
        }
    ]*/
                    JObject json = JObject.Parse(responseText);
                    // retrieve cursor var
                    try
                    {

                        // The cast needs has_more to be a JSON boolean. A false, missing or
                        // non-boolean value empties the cursor, so paging continues only while
                        // has_more is true and next_cursor is present.
                        if ((bool)((JValue)json["has_more"]).Value)
                        {
                            cursor = ((JValue)json["next_cursor"]).Value.ToString();
                            if (cursor == null)
                            {
                                cursor = string.Empty;
                            }
                        }
                        else
                        {
                            cursor = string.Empty;
                        }
                        log4.Debug("nextKey after check: " + cursor);
                    }
                    catch (Exception)
                    {
                        cursor = string.Empty;
                    }

                    // add tenant entries to the list
                    foreach (JObject siemJSON in json["items"])
                    {
                        SIEMEvent siemEv = new SIEMEvent();
                        // SIEMEvent.parseAPIData maps each item, including the CEF header string
                        // shown in the sample above.
                        siemEv.parseAPIData(siemJSON);

                        siemEvents.Add(siemEv);
                    }

                } while (cursor != string.Empty);

            }
            catch (Exception e)
            {
                log4.Debug("Managed Sophos, get SIEM events", e);
            }

            return siemEvents;

        }

        /// <summary>
        /// Maps the account health-check reply into AccountHealth section by section. Missing
        /// server sections get neutral defaults: score 100, totals 0, not snoozed. The computer and
        /// global sections have no fallback, so a missing field there throws, the silent catch ends
        /// parsing, and the caller gets only the fields set before that point.
        /// </summary>
        public AccountHealth getAccountHealthData(string clientID,string clientSecret, string url, string tenantID)
        {
            // Created before any call, so even a failed request returns a non-null object.
            AccountHealth result = new AccountHealth();
            refreshAuthData(clientID, clientSecret);


            try
            {

                // /account-health/v1/health-check
                string responseText = executeAPICall(url, tenantID, false, string.Empty);

                log4.Debug("ACC health data:" + responseText);

                // There is no retry here; an empty reply makes Parse throw, and the result comes
                // back with nothing filled in by this method.
                JObject json = JObject.Parse(responseText);

                // client data protection
                JObject protectionData = (JObject)json["endpoint"]["protection"];
                // ContainsKey tests only the key. A server object that is present but lacks a
                // field still throws and stops the rest of the parse.
                if (protectionData.ContainsKey("server"))
                {
                    // try fetching the server data ...
                    result.epServer.Score = int.Parse(((JValue)protectionData["server"]["score"]).Value.ToString());
                    result.epServer.Total = int.Parse(((JValue)protectionData["server"]["total"]).Value.ToString());
                    result.epServer.NotFullyProtected = int.Parse(((JValue)protectionData["server"]["notFullyProtected"]).Value.ToString());
                    result.epServer.Snoozed = bool.Parse(((JValue)protectionData["server"]["snoozed"]).Value.ToString());
                }
                else
                {
                    // Neutral values for accounts without servers: a perfect score over zero
                    // machines.
                    result.epServer.Score = 100;
                    result.epServer.Total = 0;
                    result.epServer.NotFullyProtected = 0;
                    result.epServer.Snoozed = false; 
                }
                // The computer block has no fallback; if it is absent this throws and every later
                // section is skipped.
                result.epClients.Score = int.Parse(((JValue)protectionData["computer"]["score"]).Value.ToString());
                result.epClients.Total = int.Parse(((JValue)protectionData["computer"]["total"]).Value.ToString());
                result.epClients.NotFullyProtected = int.Parse(((JValue)protectionData["computer"]["notFullyProtected"]).Value.ToString());
                result.epClients.Snoozed = bool.Parse(((JValue)protectionData["computer"]["snoozed"]).Value.ToString());

                // client policy
                JObject policyData = (JObject)json["endpoint"]["policy"]["computer"]["threat-protection"];

                
                try
                {
                    // The server policy is read inside its own try, so a missing server entry
                    // falls to the defaults in the catch instead of ending the whole parse.
                    JObject policyServerData = (JObject)json["endpoint"]["policy"]["server"]["server-threat-protection"];
                    

                    // If the object exists but has no score, polServer is left untouched rather
                    // than set to the defaults.
                    if (policyServerData.ContainsKey("score"))
                    {
                        // parse only if there is data ...

                        result.polServer.Score = int.Parse(((JValue)policyServerData["score"]).Value.ToString());
                        result.polServer.Total = int.Parse(((JValue)policyServerData["total"]).Value.ToString());
                        result.polServer.NotOnRecommended = int.Parse(((JValue)policyServerData["notOnRecommended"]).Value.ToString());
                        result.polServer.Snoozed = bool.Parse(((JValue)policyServerData["snoozed"]).Value.ToString());
                    }
                }
                catch (Exception)
                {
                    result.polServer.Score = 100;
                    result.polServer.Total = 0;
                    result.polServer.NotOnRecommended = 0;
                    result.polServer.Snoozed = false; 
                }

                // polClients is filled only when a score exists; otherwise its fields keep
                // whatever AccountHealth gave them.
                if (policyData.ContainsKey("score"))
                {
                    // parse only if there is data ...
                    result.polClients.Score = int.Parse(((JValue)policyData["score"]).Value.ToString());
                    result.polClients.Total = int.Parse(((JValue)policyData["total"]).Value.ToString());
                    result.polClients.NotOnRecommended = int.Parse(((JValue)policyData["notOnRecommended"]).Value.ToString());
                    result.polClients.Snoozed = bool.Parse(((JValue)policyData["snoozed"]).Value.ToString());
                }


                // analyse exclusions
                JObject exGlobalData = (JObject)json["endpoint"]["exclusions"]["global"];
                result.exGlobal.Score = int.Parse(((JValue)exGlobalData["score"]).Value.ToString());
                // The global total may be absent and then counts as 0, while score,
                // numberOfSecurityRisks and snoozed must be present.
                if (exGlobalData.ContainsKey("total"))
                {
                    result.exGlobal.Total = int.Parse(((JValue)exGlobalData["total"]).Value.ToString());
                }
                else
                {
                    result.exGlobal.Total = 0;
                }
                result.exGlobal.NumberOfSecurityRisks = int.Parse(((JValue)exGlobalData["numberOfSecurityRisks"]).Value.ToString());
                result.exGlobal.Snoozed = bool.Parse(((JValue)exGlobalData["snoozed"]).Value.ToString());

                try
                {
                    // Guarded like the server policy: a missing path falls to the defaults in the
                    // catch, and an object without score leaves exServer untouched.
                    JObject exServerData = (JObject)json["endpoint"]["exclusions"]["policy"]["server"];
                    
                    if (exServerData.ContainsKey("score"))
                    {
                        // parse only if there is data ...
                        result.exServer.Score = int.Parse(((JValue)exServerData["score"]).Value.ToString());
                        result.exServer.Total = int.Parse(((JValue)exServerData["total"]).Value.ToString());
                        result.exServer.NumberOfSecurityRisks = int.Parse(((JValue)exServerData["numberOfSecurityRisks"]).Value.ToString());
                        result.exServer.Snoozed = bool.Parse(((JValue)exServerData["snoozed"]).Value.ToString());
                    }
                }
                catch (Exception)
                {
                    result.exServer.Score = 100;
                    result.exServer.Total = 0;
                    result.exServer.NumberOfSecurityRisks = 0;
                    result.exServer.Snoozed = false; 
                }

                // There is no guard here: a missing computer exclusion policy makes ContainsKey
                // throw on null and ends the parse.
                JObject exClientData = (JObject)json["endpoint"]["exclusions"]["policy"]["computer"];
                if (exClientData.ContainsKey("score"))
                {
                    // parse only if there is data ...
                
                    result.exClient.Score = int.Parse(((JValue)exClientData["score"]).Value.ToString());
                    result.exClient.Total = int.Parse(((JValue)exClientData["total"]).Value.ToString());
                    result.exClient.NumberOfSecurityRisks = int.Parse(((JValue)exClientData["numberOfSecurityRisks"]).Value.ToString());
                    result.exClient.Snoozed = bool.Parse(((JValue)exClientData["snoozed"]).Value.ToString());
                }

                // analyse tamper protection
                JObject tamperServerData = (JObject)json["endpoint"]["tamperProtection"]["server"];
                JObject tamperClientData = (JObject)json["endpoint"]["tamperProtection"]["computer"];
                JObject tamperGlobalData = (JObject)json["endpoint"]["tamperProtection"]["globalDetail"];
                // Server tamper data is optional through this null check, while the computer and
                // globalDetail blocks have no fallback.
                if (tamperServerData!=null)
                {
                    result.tamperServer.Score = int.Parse(((JValue)tamperServerData["score"]).Value.ToString());
                    result.tamperServer.Total = int.Parse(((JValue)tamperServerData["total"]).Value.ToString());
                    result.tamperServer.Disabled = int.Parse(((JValue)tamperServerData["disabled"]).Value.ToString());
                    result.tamperServer.Snoozed = bool.Parse(((JValue)tamperServerData["snoozed"]).Value.ToString());
                }
                else
                {
                    result.tamperServer.Score = 100;
                    result.tamperServer.Total = 0;
                    result.tamperServer.Disabled = 0;
                    result.tamperServer.Snoozed = false;
                }

                result.tamperClients.Score = int.Parse(((JValue)tamperClientData["score"]).Value.ToString());
                result.tamperClients.Total = int.Parse(((JValue)tamperClientData["total"]).Value.ToString());
                result.tamperClients.Disabled = int.Parse(((JValue)tamperClientData["disabled"]).Value.ToString());
                result.tamperClients.Snoozed = bool.Parse(((JValue)tamperClientData["snoozed"]).Value.ToString());

                result.tamperGlobal.Score = int.Parse(((JValue)tamperGlobalData["score"]).Value.ToString());
                // Global tamper data carries an enabled flag instead of totals.
                result.tamperGlobal.Enabled = bool.Parse(((JValue)tamperGlobalData["enabled"]).Value.ToString());
                result.tamperGlobal.Snoozed = bool.Parse(((JValue)tamperGlobalData["snoozed"]).Value.ToString());
            }
            catch (Exception)
            {
            }


            return result;
        }

     
        /// <summary>
        /// Lists a tenant's cases under the has_more and next_cursor contract shared with
        /// getSIEMEventsForTenant, sending the cursor as a cursor query value, with the same single
        /// 10-second retry per page and partial results on failure.
        /// </summary>
        public List<SophosCaseEntry> getCases(string clientID, string clientSecret, string url, string tenantID)
        {

            List<SophosCaseEntry> cases = new List<SophosCaseEntry>();
            refreshAuthData(clientID, clientSecret);

            try
            {
                string responseText;
                string cursor = string.Empty;
                do
                {
                    responseText = string.Empty;
                    if (cursor == string.Empty)
                    {
                        responseText = executeAPICall(url, tenantID, false, string.Empty);

                        log4.Debug("CASE API: " + responseText);

                        if (string.IsNullOrEmpty(responseText))
                        {
                            System.Threading.Thread.Sleep(10000);
                            log4.Debug("Retry Sophos case call");
                            refreshAuthData(clientID, clientSecret);
                            responseText = executeAPICall(url, tenantID, false, string.Empty);
                        }
                    }
                    else
                    {
                        responseText = executeAPICall(url + "?cursor=" + cursor, tenantID, false, string.Empty);
                        if (string.IsNullOrEmpty(responseText))
                        {
                            // use a reconnect and a timer ...
                            log4.Debug("Retry Sophos Case call");
                            System.Threading.Thread.Sleep(10000);
                            refreshAuthData(clientID, clientSecret);
                            responseText = executeAPICall(url + "?cursor=" + cursor, tenantID, false, string.Empty);
                        }
                    }
                    // response: {"has_more": true, "items": [ { "id": "...", "severity": "...", ... } ], "next_cursor": "..."}

                    JObject json = JObject.Parse(responseText);
                    // retrieve cursor var

                    try
                    {

                        // Paging stops when has_more is false or when any of these lookups fails.
                        if ((bool)((JValue)json["has_more"]).Value)
                        {
                            cursor = ((JValue)json["next_cursor"]).Value.ToString();
                            if (cursor == null)
                            {
                                cursor = string.Empty;
                            }
                        }
                        else
                        {
                            cursor = string.Empty;
                        }
                        log4.Debug("nextKey after check: " + cursor);
                    }
                    catch (Exception)
                    {
                        cursor = string.Empty;
                    }

                    // add tenant entries to the list
                    foreach (JObject caseJSON in json["items"])
                    {
                        SophosCaseEntry scEntry = new SophosCaseEntry();
                        scEntry.parseAPIData(caseJSON);

                        cases.Add(scEntry);
                    }

                } while (cursor != string.Empty);

            }
            catch (Exception e)
            {
                log4.Debug("SophosCentral MAV, get cases", e);
            }

            return cases;
        }

        /// <summary>
        /// A single GET with no retry. A non-empty reply goes whole to DetectionCount.parseAPIData,
        /// and an empty or unparsable one leaves countData as constructed.
        /// </summary>
        public DetectionCount getDetectionCount(string clientID, string clientSecret, string url, string tenantID)
        {
            DetectionCount countData = new DetectionCount();
            refreshAuthData(clientID, clientSecret);

            try
            {
                string responseText = string.Empty;
                responseText = executeAPICall(url, tenantID, false, string.Empty);
                log4.Debug("count detection API: " + responseText);

                if (!string.IsNullOrEmpty(responseText))
                {
                    JObject json = JObject.Parse(responseText);
                    countData.parseAPIData(json);
                }
            }
            catch (Exception e)
            {
                log4.Debug("Could not get detection count data, sophos", e);
            }

            return countData;
        }

        /// <summary>
        /// Runs an asynchronous detections query in three steps: POST a query covering the last
        /// three days, poll the returned run until its status is finished, then read one page of
        /// results. Only a run that ends with status finished and result succeeded yields items;
        /// timeouts and failed runs give an empty list.
        /// </summary>
        public List<Detection> getDetections(string clientID, string clientSecret, string url, string tenantID, string severityFilter)
        {
            List<Detection> detections = new List<Detection>();
            refreshAuthData(clientID, clientSecret);

            try
            {
                // First, start the detection run by POSTing to /queries/detections/v1
                dynamic detectRequest = new JObject();

                // Set severities filter
                JArray severities = new JArray();
                // Builds the numeric severity list: "medium" sends 4, 8 and 9, "high" sends 8 and
                // 9, and "critical" sends 9. Any other filter, including null, sends an empty
                // array.
                switch (severityFilter)
                {
                    case "medium":
                        severities.Add(4);
                        severities.Add(8);
                        severities.Add(9);
                        break;

                    case "high":
                        severities.Add(8);
                        severities.Add(9);
                        break;

                    case "critical":
                        severities.Add(9);
                        break;
                }
                // Assigning a dynamic member on a JObject adds a JSON property of that name, so
                // the body gets a severity array.
                detectRequest.severity = severities;

                // Set time range - last 3 days
                detectRequest.from = DateTime.UtcNow.AddDays(-3).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                // Both bounds are UTC with millisecond precision and a literal trailing Z,
                // computed once when the request is built, so the window ends at the moment of the
                // call and starts exactly three days earlier.
                detectRequest.to = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

                log4.Debug("getDetections: URL: " + url);
                log4.Debug("getDetections: TenantID: " + tenantID);
                log4.Debug("getDetections: POST body: " + detectRequest.ToString());
                // Logs only whether a token exists, not its value.
                log4.Debug("getDetections: Token present: " + (token != null).ToString());

                // executeAPICall sends the serialized JSON as an ASCII body with content type
                // application/json.
                string responseText = executeAPICall(url, tenantID, true, detectRequest.ToString());
                log4.Debug("getDetections: detections POST API response: " + responseText);

                if (!string.IsNullOrEmpty(responseText))
                {
                    // Parse the response to get the detection run ID
                    JObject response = JObject.Parse(responseText);
                    // The run id and status are required; a reply without them throws, and the
                    // method returns an empty list.
                    string detectionRunId = ((JValue)response["id"]).Value.ToString();
                    string detectionStatus = ((JValue)response["status"]).Value.ToString();

                    log4.Debug("Detection run ID: " + detectionRunId + ", initial status: " + detectionStatus);

                    // Poll for completion (max 20 attempts, 5 seconds apart = 100 seconds max)
                    int maxPollAttempts = 20;
                    int pollAttempt = 0;
                    string finalResult = string.Empty;

                    // Waits at most 20 × 5 s = 100 s, with the first poll 5 s after the POST.
                    // Status and result are read again on every poll, so finalResult reflects the
                    // last reply seen.
                    while (detectionStatus != "finished" && pollAttempt < maxPollAttempts)
                    {
                        pollAttempt++;
                        Thread.Sleep(5000);

                        // Poll the detection run status
                        string statusUrl = url + "/" + detectionRunId;
                        // The run's status is at url/{id}; an empty reply here makes Parse throw
                        // and abandons the query.
                        responseText = executeAPICall(statusUrl, tenantID, false, string.Empty);
                        log4.Debug("Detection status check " + pollAttempt + ": " + responseText);

                        response = JObject.Parse(responseText);
                        detectionStatus = ((JValue)response["status"]).Value.ToString();

                        try
                        {
                            // result may be absent while the run is still going; that counts as an
                            // empty result.
                            finalResult = ((JValue)response["result"]).Value.ToString();
                        }
                        catch (Exception)
                        {
                            finalResult = string.Empty;
                        }
                    }

                    // Check if query succeeded before fetching results
                    if (detectionStatus == "finished" && finalResult == "succeeded")
                    {
                        // Fetch results from /queries/detections/v1/{id}/results
                        string resultsUrl = url + "/" + detectionRunId + "/results?pageSize=100";
                        // Requests only the first page of up to 100 results; no further pages are
                        // followed.
                        responseText = executeAPICall(resultsUrl, tenantID, false, string.Empty);
                        log4.Debug("Detection results API: " + responseText);

                        JObject json = JObject.Parse(responseText);

                        // Parse detection items
                        foreach (JObject detectJSON in json["items"])
                        {
                            Detection det = new Detection();
                            det.parseAPIData(detectJSON);
                            detections.Add(det);
                        }
                    }
                    else
                    {
                        log4.Debug("Detection query did not complete successfully. Status: " + detectionStatus + ", Result: " + finalResult);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Could not get detection data, sophos", e);
            }

            return detections;
        }

        /// <summary>
        /// Reads licence data with one GET and a single 10-second retry. The whole reply becomes
        /// one SophosLicenceEntry, so the list holds either one entry or none.
        /// </summary>
        public List<SophosLicenceEntry> getLicences(string clientID, string clientSecret, string url, string tenantID)
        {

            List<SophosLicenceEntry> licences = new List<SophosLicenceEntry>();
            refreshAuthData(clientID, clientSecret);

            try
            {
                string responseText = string.Empty;
                
                responseText = executeAPICall(url, tenantID, false, string.Empty);
                log4.Debug("licence API: " + responseText);
                if (string.IsNullOrEmpty(responseText))
                {
                    // use a reconnect and a timer ...
                    System.Threading.Thread.Sleep(10000);
                    log4.Debug("Retry Sophos licences call");
                    refreshAuthData(clientID, clientSecret);
                    responseText = executeAPICall(url, tenantID, false, string.Empty);
                }

                // An empty reply after the retry is logged and gives an empty list instead of a
                // Parse exception.
                if (responseText == "")
                {
                    log4.Debug("SophosCentral MAV, get licences no response by executeAPICall");
                }
                else
                {
                    JObject json = JObject.Parse(responseText);

                    SophosLicenceEntry scEntry = new SophosLicenceEntry();
                    scEntry.parseAPIData(json);

                    licences.Add(scEntry);
                }
                
            }
            catch (Exception e)
            {
                log4.Debug("SophosCentral MAV, get licences", e);
            }

            return licences;
        }

        #endregion

        #region API calls

        /// <summary>
        /// Turns a tenant-wide component on or off by POSTing its settings. Only tamper protection
        /// is handled; any other SophosComponent value refreshes the token and does nothing else.
        /// The reply is only logged, so callers get no success or failure signal.
        /// </summary>
        public void updateComponent(string clientID, string clientSecret, string url, string tenantID, SophosComponent comp , bool enable)
        {
            refreshAuthData(clientID, clientSecret);

            try
            {
                // all components are implemented here with the individual api endpoints
                // tamper protection
                if (comp == SophosComponent.tamperProtection)
                {
                    // {"items":"{"settings":{"enabled":true},"regeneratePassword":false,"configurationRevision":1}"}
                    dynamic json = new JObject();
                    // The body carries enabled from the flag and regeneratePassword false; enable
                    // true gives {"enabled": true, "regeneratePassword": false}, posted to url +
                    // "/tamper-protection".
                    if (enable)
                    {
                        json.enabled = true;
                    }
                    else
                    {
                        json.enabled = false;
                    }
                    json.regeneratePassword = false;

                    string responseText = executeAPICall(url + "/tamper-protection", tenantID, true, json.ToString());
                    
                    log4.Debug("module json: " + responseText);

                }
            }
            catch (Exception e)
            {
                log4.Debug("Managed Sophos, update component", e);
            }
        }

        /// <summary>
        /// Asks the API for an update check on the endpoints under url by POSTing an empty JSON
        /// object to url + "/update-check"; the reply is only logged.
        /// </summary>
        public void triggerUpdate(string clientID, string clientSecret, string url, string tenantID)
        {
            refreshAuthData(clientID, clientSecret);

            try
            {
                // POST /endpoint/v1/endpoints/update-check
                string responseText = executeAPICall(url + "/update-check", tenantID, true, "{}");

                log4.Debug("Trigger Update json: " + responseText);
            }
            catch (Exception e)
            {
                log4.Debug("ManagedSophos, trigger update",e);
            }
        }

        /// <summary>
        /// Creates or replaces a weekly scheduled task that runs the clean service's executable
        /// with quiet scan arguments and a log file in the data folder. If the service path cannot
        /// be resolved or the file is missing, nothing is scheduled and nothing is reported. A time
        /// not in HH:mm form makes ParseExact throw out of this method.
        /// </summary>
        public void createScanTask(ScanMode mode, DaysOfWeek scanDays, String time)
        {
            // detect installation path of sophos    

            string scService = string.Empty;
            try
            {
                // Removes "/sophos" and the double quotes from the service's PathName to leave a
                // bare executable path, which GetFullPath then normalises. If the lookup fails,
                // scService stays empty.
                scService = Path.GetFullPath(new ServiceControllerEx("Sophos Clean Service").PathName.Replace("/sophos", "").Replace("\"", ""));
            }
            catch (Exception e)
            {
                log4.Debug("Sophos clean seems to be not installed",e);
            }

            // Both checks matter: an empty path means the service lookup failed, and File.Exists
            // rejects a path that does not point at an existing file.
            if((!string.IsNullOrEmpty(scService))&&(File.Exists(scService)))
            {
                // create a scan task ... 
                using (TaskService ts = new TaskService())
                {


                    // The IgnoreNew setting below means a trigger that fires while a scan is still
                    // running starts no second scan.
                    TaskDefinition tdNew = ts.NewTask();

                    //Create the trigger
                    tdNew.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    // Sunday is only the constructor value; the DaysOfWeek assignment below
                    // replaces it with the requested days.
                    WeeklyTrigger wt = new WeeklyTrigger(DaysOfTheWeek.Sunday);
                    wt.WeeksInterval = 1;//weekly
                    wt.DaysOfWeek = scanDays.convertToDaysOfTheWeek();

                    wt.Enabled = true;
                    // The start boundary is today at the given local time, parsed with the
                    // invariant culture; "02:30" gives today at 02:30.
                    wt.StartBoundary = DateTime.Today + DateTime.ParseExact(time, "HH:mm", System.Globalization.CultureInfo.InvariantCulture).TimeOfDay;
                    tdNew.Triggers.Add(wt);

                    //Add the Action
                    tdNew.Principal.RunLevel = TaskRunLevel.Highest;

                    // log file location 
                    string logFile = Path.Combine(Path.Combine(PathTools.getDataFolder(),"SOPHOS"),"SCANLOG.log");
                    // Quick mode adds /quick in front of the shared /quiet and /log arguments,
                    // while a full scan passes only those two.
                    if (mode == ScanMode.Quick)
                    {
                        // with quick mode ...
                        tdNew.Actions.Add(new ExecAction(scService, "/quick /quiet /log=\"" + logFile + "\"", null));
                    }
                    else
                    {
                        // with full disk mode
                        tdNew.Actions.Add(new ExecAction(scService, "/quiet /log=\"" + logFile + "\"" , null));
                    }

                    // A fixed task name with CreateOrUpdate means each call replaces the previous
                    // schedule. S4U runs the task without a stored password, at the highest run
                    // level set above.
                    ts.RootFolder.RegisterTaskDefinition(@"SOPHOS Managed Scan", tdNew, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.S4U, null);

                }

            }
        }

        #endregion

        #region endpoint agent infos

        /// <summary>
        /// Reads the installed agent's version, platform, last update time, reboot flag and
        /// detection counters from the 32-bit view of HKLM. Keys are read in order, and any missing
        /// key or value throws, so the returned object holds only the values read before the first
        /// failure.
        /// </summary>
        public SophosProductInfo getESETProductInfo()
        {
            SophosProductInfo result = new SophosProductInfo();



            // Registry32 selects the WOW64 view, so on 64-bit Windows these paths resolve under
            // WOW6432Node.
            RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            RegistryKey rk_sub = null;

            try
            {


                // Each using block disposes its subkey at the end, while rk_sub keeps a reference
                // so the catch can close whichever key was open when a read failed.
                using (RegistryKey rk_local = rk_sub = rk.OpenSubKey(@"SOFTWARE\Sophos\AutoUpdate"))
                {
                    result.ProductVersion = rk_sub.GetValue("ProductVersion").ToString();
                    result.Platform = rk_sub.GetValue("Platform").ToString();
                }

                using (RegistryKey rk_local = rk_sub = rk.OpenSubKey(@"SOFTWARE\Sophos\AutoUpdate\UpdateStatus"))
                {
                    long unixTimeStamp;
                    // LastUpdateTime is stored as text, parsed as a Unix timestamp, and converted
                    // to a DateTime by DateTools.
                    unixTimeStamp = long.Parse((rk_sub.GetValue("LastUpdateTime").ToString()));
                    result.LastSuccessFullUpdate = DateTools.UnixTimeStampToDateTime(unixTimeStamp);
                }

                using (RegistryKey rk_local = rk_sub = rk.OpenSubKey(@"SOFTWARE\Sophos\AutoUpdate\UpdateStatus\VolatileFlags"))
                {
                    // An absent RebootRequired value defaults to "0", so only a literal "1" sets
                    // the flag.
                    if (rk_sub.GetValue("RebootRequired", "0").ToString() == "1")
                    {
                        result.RebootRequired = true;
                    }
                    else
                    {
                        result.RebootRequired = false;
                    }
                }

                using (RegistryKey rk_local = rk_sub = rk.OpenSubKey(@"SOFTWARE\Sophos\SAVService\Status\Infected"))
                {
                    result.ControllerAppDetections = int.Parse((rk_sub.GetValue("ControlledAppDetected").ToString()));
                    result.MalwareDetected = int.Parse((rk_sub.GetValue("MalwareDetected").ToString()));
                    result.PuaDetected = int.Parse((rk_sub.GetValue("PUADetected").ToString()));
                    result.SuspiciousBehaviorDetected = int.Parse((rk_sub.GetValue("SuspiciousBehaviorDetected").ToString()));
                    result.SuspiciousFileDetected = int.Parse((rk_sub.GetValue("SuspiciousFileDetected").ToString()));
                }
                using (RegistryKey rk_local = rk_sub = rk.OpenSubKey(@"SOFTWARE\Sophos\SAVService\Status\Infected\HealthNotification"))
                {
                    result.InfectionHealth = int.Parse((rk_sub.GetValue("HealthStatus").ToString()));
                }

            }
            catch (Exception e)
            {
                log4.Debug("Error receiving product state from Sophos", e);
                try
                {
                    if (rk != null)
                    {
                        rk.Close();
                        rk = null;
                    }

                    if (rk_sub != null)
                    {
                        rk_sub.Close();
                        rk_sub = null;
                    }
                }
                catch (Exception)
                {
                }

            }
            return result;
        }


        #endregion


        /// <summary>
        /// Sends one authenticated request and returns the body text, or an empty string on any
        /// failure, which callers use as their retry or stop signal. GET is used unless post is
        /// set, in which case postData is sent as a JSON body. HTTP error replies are logged with
        /// their body and status code but not returned.
        /// </summary>
        private string executeAPICall(string url, string tenantID, bool post, string postData)
        {
            string responseText = string.Empty;
           
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                if (!post)
                {
                    request.Method = "GET";
                }
                else
                {
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    // Automatic decompression is turned on only for POST; GET replies are read as
                    // delivered.
                    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    // convert the POST data into a good format
                    byte[] postDataByte = Encoding.ASCII.GetBytes(postData);
                    // postData is encoded as ASCII, which turns characters outside that range into
                    // "?"; ContentLength matches these bytes.
                    request.ContentLength = postDataByte.Length;

                    // transfer the POST data via the stream object
                    using (Stream dataStream = request.GetRequestStream())
                    {
                        dataStream.Write(postDataByte, 0, postDataByte.Length);
                    }
                }

                request.PreAuthenticate = true;

                // A null token, meaning no login has succeeded yet, throws here, falls into the
                // general catch, and yields an empty string.
                request.Headers.Add("Authorization", "Bearer " + token.AccessToken);

                // Tenant-scoped calls send the tenant ID; the identity and partner-level calls
                // pass an empty one and send no tenant header.
                if (!string.IsNullOrEmpty(tenantID))
                {
                    request.Headers.Add("X-Tenant-ID", tenantID);
                }

                // The partner header goes only on partner-API paths and only for partner
                // identities; a tenant identity never sends it.
                if ((!string.IsNullOrEmpty(partnerID))&&(url.Contains("partner/v1")))
                {
                    if (!isIDTenant)
                    {
                        request.Headers.Add("X-Partner-ID", partnerID);
                    }
                }

       
                // get response
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        responseText = reader.ReadToEnd();
                    }
                }
            }
            catch (WebException we)
            {
                log4.Debug("executeAPICall: Managed Sophos api request", we);
                // Reading the error body consumes and disposes the error response, and its
                // contents are only logged.
                if (we.Response != null)
                {
                    try
                    {
                        using (HttpWebResponse errorResponse = (HttpWebResponse)we.Response)
                        {
                            using (var errorReader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string errorBody = errorReader.ReadToEnd();
                                log4.Debug("executeAPICall: Error response body: " + errorBody);
                                log4.Debug("executeAPICall: Status code: " + errorResponse.StatusCode.ToString());
                            }
                        }
                    }
                    catch (Exception readEx)
                    {
                        log4.Debug("executeAPICall: Could not read error response", readEx);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("executeAPICall: Managed Sophos api request", e);
            }
            // Non-empty only when a reply body was fully read; a successful reply with an empty
            // body looks the same to callers as a failure.
            return responseText;
        }

    }
}
