/*
 * Talks to the vehicle owner API over HTTP: it signs in with an email and password, lists the
 * account's vehicles, reads detailed vehicle data and sends wake-up requests. doLogin runs a PKCE
 * flow and keeps the result in the token field. The flow generates a verifier and challenge, loads
 * the authorize page, posts the credentials with that page's hidden fields, pulls the code from
 * the redirect, trades the code for an access token, then trades that for the owner-API token.
 * Every later call goes through executeAPIRequest, which sends that token as a bearer header, so a
 * successful doLogin must come first. Failures are logged at Debug level and swallowed, so callers
 * see null, an empty list or an unchanged vehicle instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace QuaneVex.Agents.TeslaHealthAgent
{
    public class TeslaAPI
    {
        private const string TESLA_CLIENT_ID = "YOUR_TESLA_CLIENT_ID";
        private const string TESLA_CLIENT_SECRET = "YOUR_TESLA_CLIENT_SECRET";
        private const string TESLA_BASE_API_URL = "https://owner-api.teslamotors.com";
        /// <summary>
        /// Null until doLogin succeeds, and reset to null by a failed login. executeAPIRequest
        /// reads AccessToken from it inside its try block, so a request made without a token ends
        /// in that catch and returns an empty string.
        /// </summary>
        private LoginToken token = null;

        /// <summary>
        /// One static logger shared by all instances; every caught failure in this class is written
        /// at Debug level.
        /// </summary>
        private readonly static log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(TeslaHealthAgent));

        public TeslaAPI()
        {
        }

        /// <summary>
        /// Login to the Tesla Account and get the acess token (if not an active acess token is available)
        /// </summary>
        /// <param name="email"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool doLogin(string email, string password)
        {
            bool newTokenFlag = false;
            bool accessToken = false;

            if (token != null)
            {
                // CompareTo is positive only when now is strictly later than the expiry, so a
                // token is reused up to and including its expiry instant.
                if (DateTime.Now.CompareTo(token.ExpiryDate) > 0)
                {
                    newTokenFlag = true;
                }
            }
            else
            {
                newTokenFlag = true;
            }

            if (newTokenFlag)
            {
                // A fresh verifier and challenge pair is made for each login attempt, because the
                // challenge in the authorize URL must match the verifier sent in the later
                // exchange.
                PKCEData pkceData = this.generatePKCEData();
                // The stored token is overwritten even on failure, so a null result makes the next
                // doLogin call try again instead of keeping the old token.
                this.token = this.getLoginTokenV2(email, password, pkceData);
                if (this.token != null)
                {
                    accessToken = true;
                }
            }
            else
            {
                accessToken = true;
            }
            return accessToken;
        }

        /// <summary>
        /// Returns a token only if all four requests succeed in order. Any parse or network failure
        /// along the way leaves the result null.
        /// </summary>
        private LoginToken getLoginTokenV2(string email, string password, PKCEData challenges)
        {
            LoginToken loginToken = null;
            try
            {
                Dictionary<string, string> hiddenInputFields = new Dictionary<string, string>();

                // The S256 method tells the auth server to check, at the token exchange, that the
                // SHA-256 of the verifier equals this challenge.
                var client = new RestClient("https://auth.tesla.com/oauth2/v3/authorize?client_id=ownerapi&code_challenge=" + challenges.Code_challenge + "&code_challenge_method=S256&redirect_uri=https://auth.tesla.com/void/callback&response_type=code&scope=openid%20email%20offline_access&state=762iuznqj8lyqymdkfj8");
                client.UserAgent = "theftprevention/tesla-api 0.1.0";
                client.Timeout = -1;
                // The shared cookie container carries cookies set by this GET into the credential
                // POST below, which targets the same authorize URL.
                client.CookieContainer = cookie;
                var request = new RestRequest(Method.GET);

                var response = client.Execute(request);

                string responseContent = response.Content;
                // The login form's hidden inputs must be posted back with the credentials. If none
                // are found, the remaining steps are skipped and null is returned.
                hiddenInputFields = getHiddenInputFields(responseContent);

                string authCode = string.Empty;
                if (hiddenInputFields.Count > 0)
                {
                    client = new RestClient("https://auth.tesla.com/oauth2/v3/authorize?client_id=ownerapi&code_challenge=" + challenges.Code_challenge + "&code_challenge_method=S256&redirect_uri=https://auth.tesla.com/void/callback&response_type=code&scope=openid%20email%20offline_access&state=762iuznqj8lyqymdkfj8");
                    client.Timeout = -1;
                    client.UserAgent = "theftprevention/tesla-api 0.1.0";
                    client.CookieContainer = cookie;
                    // Redirects are not followed, so the Location header of the redirect response,
                    // which carries the authorization code, can be read here.
                    client.FollowRedirects = false;
                    request = new RestRequest(Method.POST);

                    // The body is built by hand: the identity and credential pairs come first,
                    // then every scraped hidden field, each key and value URL-encoded.
                    string formParameter = HttpUtility.UrlEncode("identity") + "=" + HttpUtility.UrlEncode(email);
                    formParameter += "&" + HttpUtility.UrlEncode("credential") + "=" + HttpUtility.UrlEncode(password);

                    foreach (KeyValuePair<string, string> inputField in hiddenInputFields)
                    {
                        formParameter += "&" + HttpUtility.UrlEncode(inputField.Key) + "=" + HttpUtility.UrlEncode(inputField.Value);
                    }

                    request.AddParameter("application/x-www-form-urlencoded", formParameter, ParameterType.RequestBody);
                    response = client.Execute(request);
                    try
                    {
                        if (response.Headers.Any(t => t.Name == "Location"))
                        {
                            string returnURL = response.Headers.FirstOrDefault(t => t.Name == "Location").Value.ToString();
                            Regex rg = new Regex("code=([^&]*)&");
                            // The regex needs an ampersand after the code. A match such as
                            // "code=abc&" loses its first five characters to Substring(5), and
                            // Replace strips the "&", leaving "abc". With no match, Value is
                            // empty, Substring(5) throws, the inner catch logs it and authCode
                            // stays empty.
                            authCode = rg.Match(returnURL).Value.Substring(5).Replace("&", "");
                        }
                    }
                    catch (Exception exxx)
                    {
                        log4.Debug("TeslaAPI, login, auth code ex" + exxx.Message, exxx);
                    }

                    string accessToken = string.Empty;
                    if (!string.IsNullOrEmpty(authCode))
                    {
                        client = new RestClient("https://auth.tesla.com/oauth2/v3/token");
                        client.UserAgent = "theftprevention/tesla-api 0.1.0";
                        client.Timeout = -1;

                        request = new RestRequest(Method.POST);
                        request.AddHeader("Content-Type", "application/json");
                        // Second leg of PKCE: the verifier and the code go to the token endpoint
                        // as JSON, with the same redirect_uri that was used in the authorize
                        // request.
                        string formBody = JsonConvert.SerializeObject(new
                        {
                            grant_type = "authorization_code",
                            client_id = "ownerapi",
                            code_verifier = challenges.Code_verifier,
                            code = authCode,
                            redirect_uri = "https://auth.tesla.com/void/callback"
                        });

                        request.AddParameter("application/json", formBody, ParameterType.RequestBody);
                        response = client.Execute(request);
                        JObject dataBodyObj = JObject.Parse(response.Content);
                        // A response without access_token throws here, which lands in the outer
                        // catch and yields null.
                        accessToken = ((JValue)dataBodyObj["access_token"]).Value.ToString();
                    }

                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        // The first access token is presented as a bearer credential with the
                        // jwt-bearer grant, and the response holds the token used for owner-API
                        // calls.
                        client = new RestClient("https://owner-api.teslamotors.com/oauth/token");
                        client.UserAgent = "theftprevention/tesla-api 0.1.0";
                        client.CookieContainer = cookie; 
                        request = new RestRequest(Method.POST);
                        request.AddHeader("Content-Type", "application/json");
                        request.AddHeader("Authorization", "Bearer " + accessToken);
                        string formBody = JsonConvert.SerializeObject(new
                        {
                            grant_type = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                            client_id = TESLA_CLIENT_ID,
                            client_secret = TESLA_CLIENT_SECRET
                        });

                        request.AddParameter("application/json", formBody, ParameterType.RequestBody);
                        string jsonResponse = client.Execute(request).Content;

                        // An empty body leaves loginToken null.
                        if (!string.IsNullOrEmpty(jsonResponse))
                        {
                            JObject dataBodyObj = JObject.Parse(jsonResponse);

                            string authCodeToken = ((JValue)dataBodyObj["access_token"]).Value.ToString();
                            int expiryInSeconds = int.Parse(((JValue)dataBodyObj["expires_in"]).Value.ToString());

                            loginToken = new LoginToken();
                            loginToken.AccessToken = authCodeToken;
                            // Expiry is the local clock plus expires_in; an expires_in of 3600
                            // sets it one hour after this line runs.
                            loginToken.ExpiryDate = DateTime.Now.AddSeconds(expiryInSeconds);
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                log4.Debug("TeslaAPI, login, webEx" + wex.Message, wex);
            }
            catch (Exception ex)
            {
                log4.Debug("TeslaAPI, login, exx" + ex.Message, ex);
            }
            return loginToken;
        }

        /// <summary>
        /// Get the access token 
        /// </summary>
        /// <param name="email"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        private LoginToken getLoginToken(string email, string password)
        {
            LoginToken loginToken = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://owner-api.teslamotors.com/oauth/token");
                string postData = "grant_type=password";
                postData += "&client_id=" + TESLA_CLIENT_ID;
                postData += "&client_secret=" + TESLA_CLIENT_SECRET;
                postData += "&email=" + HttpUtility.UrlEncode(email);
                postData += "&password=" + HttpUtility.UrlEncode(password);
                // ASCII is enough because the email and password are URL-encoded first;
                // ContentLength below must equal this byte count.
                byte[] cData = ASCIIEncoding.ASCII.GetBytes(postData);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = cData.Length;

                Stream stream = request.GetRequestStream();
                stream.Write(cData, 0, cData.Length);
                // The request stream is closed before GetResponse, which sends the request.
                stream.Close();

                string jsonResponse = string.Empty;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        jsonResponse = sr.ReadToEnd();
                    }
                }

                if (!string.IsNullOrEmpty(jsonResponse))
                {
                    JObject dataBodyObj = JObject.Parse(jsonResponse);
                    string accessToken = ((JValue)dataBodyObj["access_token"]).Value.ToString();
                    int expiryInSeconds = int.Parse(((JValue)dataBodyObj["expires_in"]).Value.ToString());

                    loginToken = new LoginToken();
                    loginToken.AccessToken = accessToken;
                    loginToken.ExpiryDate = DateTime.Now.AddSeconds(expiryInSeconds);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Login failed", ex);
            }
            return loginToken;
        }

        /// <summary>
        /// Get all vehicle of a Tesla account
        /// </summary>
        /// <returns></returns>
        public List<Vehicle> getAllVehicles()
        {
            List<Vehicle> allVehicles = new List<Vehicle>();

            try
            {
                string jsonResponse = this.executeAPIRequest("/api/1/vehicles", false);

                // If the request failed, jsonResponse is empty and Parse throws, so the catch
                // returns an empty list. Vehicles parsed before a later failure stay in the list.
                JObject dataBodyObj = JObject.Parse(jsonResponse);
                foreach (JObject vehicleDataObj in (JArray)dataBodyObj["response"])
                {
                    Vehicle vehicle = new Vehicle();
                    // id is the number used in later request paths, and vehicle_id is stored
                    // separately.
                    vehicle.Id = long.Parse(((JValue)vehicleDataObj["id"]).Value.ToString());
                    vehicle.VehicleID = long.Parse(((JValue)vehicleDataObj["vehicle_id"]).Value.ToString());
                    vehicle.Vin = ((JValue)vehicleDataObj["vin"]).Value.ToString();
                    vehicle.DisplayName = ((JValue)vehicleDataObj["display_name"]).Value.ToString();
                    vehicle.State = ((JValue)vehicleDataObj["state"]).Value.ToString();
                    allVehicles.Add(vehicle);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Vehicle parsing error", ex);
            }
            return allVehicles;
        }

        /// <summary>
        /// Update the data state of a vehicle
        /// </summary>
        /// <param name="usedVehicle"></param>
        /// <returns></returns>
        public Vehicle updateVehicleStateData(Vehicle usedVehicle)
        {
            try
            {
                string jsonResponse = this.executeAPIRequest("/api/1/vehicles/" + usedVehicle.Id.ToString() + "/vehicle_data", false);
                JObject dataBodyObj = JObject.Parse(jsonResponse);
                // The response object holds the drive_state, charge_state and vehicle_state
                // sections read below.
                JObject dataObj = (JObject)dataBodyObj["response"];

                VehicleStateData vSTateData = new VehicleStateData();

                // Speed and shift state are optional: a missing or non-integer value is swallowed
                // and the field keeps -1.
                try
                {
                    vSTateData.Speed = int.Parse(((JValue)dataObj["drive_state"]["speed"]).Value.ToString());
                }
                catch (Exception)
                {
                }

                try
                {
                    vSTateData.ShiftState = int.Parse(((JValue)dataObj["drive_state"]["shift_state"]).Value.ToString());
                }
                catch (Exception)
                {
                }

                // These readings are required. If any of them fails, control jumps to the outer
                // catch before SoftwareVersion and DetailedState are assigned, so the vehicle
                // keeps its previous values.
                vSTateData.BatteryLevel = int.Parse(((JValue)dataObj["charge_state"]["battery_level"]).Value.ToString());
                // Range, odometer and speed limit arrive in miles and are converted with the same
                // factor, rounded to one decimal; 250 miles gives 402.336 and is stored as 402.3.
                vSTateData.BatteryRangeInKM = Math.Round(double.Parse(((JValue)dataObj["charge_state"]["battery_range"]).Value.ToString()) * MilesToKilometersFactor, 1) ;
                vSTateData.DrivenKM = Math.Round(double.Parse(((JValue)dataObj["vehicle_state"]["odometer"]).Value.ToString()) * MilesToKilometersFactor, 1);
                vSTateData.SpeedLimitMode = bool.Parse(((JValue)dataObj["vehicle_state"]["speed_limit_mode"]["active"]).Value.ToString());
                vSTateData.MaxSpeedLimitKMH = Math.Round(double.Parse(((JValue)dataObj["vehicle_state"]["speed_limit_mode"]["max_limit_mph"]).Value.ToString()) * MilesToKilometersFactor, 1) ;
           

                usedVehicle.SoftwareVersion = ((JValue)dataObj["vehicle_state"]["car_version"]).Value.ToString();
                // DetailedState now refers to vSTateData, so the lock and window values set after
                // this line still reach the vehicle. If the lock parse fails, the new state stays
                // attached with IsLocked false.
                usedVehicle.DetailedState = vSTateData;

                vSTateData.IsLocked = bool.Parse(((JValue)dataObj["vehicle_state"]["locked"]).Value.ToString());
                try
                {
                    int frontDriverSideWindow = int.Parse(((JValue)dataObj["vehicle_state"]["fd_window"]).Value.ToString());
                    int frontPassengerSideWindow = int.Parse(((JValue)dataObj["vehicle_state"]["fp_window"]).Value.ToString());
                    int rearDriverSideWindow = int.Parse(((JValue)dataObj["vehicle_state"]["rd_window"]).Value.ToString());
                    int rearPassengerSideWindow = int.Parse(((JValue)dataObj["vehicle_state"]["rp_window"]).Value.ToString());
                    // Any nonzero window reading counts as not fully closed; readings of 0, 0, 3
                    // and 0 set AllWindowsLocked to false.
                    if (frontDriverSideWindow != 0 || frontPassengerSideWindow != 0 || rearDriverSideWindow != 0 || rearPassengerSideWindow != 0)
                    {
                        usedVehicle.DetailedState.AllWindowsLocked = false;
                    }
                    else
                    {
                        usedVehicle.DetailedState.AllWindowsLocked = true;
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    // Location is updated in place, so if longitude fails to parse after latitude
                    // succeeded, only latitude changes.
                    usedVehicle.Location.Latitude = double.Parse(((JValue)dataObj["drive_state"]["latitude"]).Value.ToString());
                    usedVehicle.Location.Longitude = double.Parse(((JValue)dataObj["drive_state"]["longitude"]).Value.ToString());
                }
                catch (Exception )
                {
                }

            }
            catch (Exception ex)
            {
                log4.Debug("Vehicle State parsing error", ex);
            }
            return usedVehicle;
        }

        /// <summary>
        /// Wake up the vehicle and update its data
        /// </summary>
        /// <param name="veh"></param>
        /// <returns></returns>
        public Vehicle wakeUpAndUpdateVehicle(Vehicle veh)
        {
            try
            {
                // Starting at "asleep" makes the loop body run. Only State is refreshed here;
                // detailed data comes from updateVehicleStateData.
                string vState = "asleep";
                int count = 0;
                log4.Debug("try to wake up!!");
                do
                {
                    try
                    {
                        // A failed request or a response without a state is swallowed, and the
                        // loop still counts the attempt.
                        string jsonResponse = this.executeAPIRequest("/api/1/vehicles/" + veh.Id.ToString() + "/wake_up", true);
                        JObject dataBodyObj = JObject.Parse(jsonResponse);
                        JObject dataObj = (JObject)dataBodyObj["response"];
                        veh.State = ((JValue)dataObj["state"]).Value.ToString();
                        vState = veh.State;

                    }
                    catch (Exception)
                    {
                    }
                    count += 1;

                    // The thread sleeps 15 seconds after every attempt, including the one that
                    // reports online, so this call blocks for 15 to 45 seconds.
                    System.Threading.Thread.Sleep(15000);
                    log4.Debug("count: " + count.ToString());
                    log4.Debug("state: " + vState);
                } while (vState != "online" && count < 3);
            }
            catch (Exception)
            {
            }

            return veh;
        }

        /// <summary>
        /// Execute the api requests
        /// </summary>
        /// <param name="subUrl"></param>
        /// <returns></returns>
        private string executeAPIRequest(string subUrl, bool usePOST)
        {
            string jsonResponse = string.Empty;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TESLA_BASE_API_URL + subUrl);
                if (usePOST)
                {
                    request.Method = "POST";
                }
                else
                {
                    request.Method = "GET";
                }

                request.PreAuthenticate = true;
                // The bearer header is added by hand on every request; this is what ties each call
                // to the token stored by doLogin.
                request.Headers.Add("Authorization", "Bearer " + token.AccessToken);
                request.Accept = "application/json";

                // GetResponse throws WebException for error status codes, so such responses end in
                // the catch and come back as an empty string.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        jsonResponse = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Execute tesla request for " + subUrl + ", error", ex);
            }

            return jsonResponse;
        }

        /// <summary>
        /// Scrapes name and value pairs from hidden input tags for the login form post. When a key
        /// appears twice, the first value is kept.
        /// </summary>
        private Dictionary<string, string> getHiddenInputFields(string html)
        {
            Dictionary<string, string> hiddenInputFields = new Dictionary<string, string>();
            try
            {
                Regex rg = new Regex("name=\"([^\"]+)");
                Regex rgValue = new Regex("value=\"([^\"]*)\"");
                // Only tags written with type="hidden" first, followed by a space, are matched;
                // other attribute orders are skipped.
                Regex rgInput = new Regex("<input type=\"hidden\" [^>]+>");

                MatchCollection mc = rgInput.Matches(html);
                foreach (Match m in mc)
                {
                    string inputField = m.Value;
                    string key = rg.Match(inputField).Value.Substring(6);
                    // Substring(6) drops the leading name=" and Substring(7) drops value=", with
                    // Replace removing the closing quote, so a tag with name="k" value="v" yields
                    // k and v. A tag without a value attribute makes Substring(7) throw, which
                    // stops the scan and returns the pairs found so far.
                    string value = rgValue.Match(inputField).Value.Substring(7).Replace("\"", "");

                    if (!hiddenInputFields.ContainsKey(key))
                    {
                        hiddenInputFields.Add(key, value);
                    }

                }
            }
            catch (Exception ex)
            {
                string err = ex.Message;
            }

            return hiddenInputFields;
        }

        /// <summary>
        /// Builds the verifier and challenge in base64url form: '+' and '/' are replaced with '-'
        /// and '_', and the '=' padding is trimmed. The 32 random bytes encode to 44 base64
        /// characters with one '=', so the verifier is 43 characters long; the 32-byte SHA-256 hash
        /// gives a 43-character challenge.
        /// </summary>
        PKCEData generatePKCEData()
        {
            PKCEData pkceData = new PKCEData();
            try
            {
                RandomNumberGenerator cryptoRandomDataGenerator = RandomNumberGenerator.Create();
                var bytes = new byte[32];
                cryptoRandomDataGenerator.GetBytes(bytes);

                pkceData.Code_verifier = Convert
                  .ToBase64String(bytes)
                  .TrimEnd('=')
                  .Replace('+', '-')
                  .Replace('/', '_');

                using (var sha256 = SHA256.Create())
                {
                    // The challenge is the hash of the verifier's text form, not of the raw random
                    // bytes, because that text is what the token exchange sends.
                    var challengeBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(pkceData.Code_verifier));

                    pkceData.Code_challenge = Convert
                      .ToBase64String(challengeBytes)
                      .TrimEnd('=')
                      .Replace('+', '-')
                      .Replace('/', '_');
                }
            }
            catch (Exception)
            {
            }
            return pkceData;
        }

        /// <summary>
        /// One container per instance keeps cookies from the authorize GET for the credential POST
        /// and is reused across logins.
        /// </summary>
        private CookieContainer cookie = new CookieContainer();
        /// <summary>
        /// Exact miles-to-kilometres factor, used for range, odometer and the speed-limit maximum.
        /// </summary>
        const double MilesToKilometersFactor = 1.609344;
    }
}
