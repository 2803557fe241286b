/*
 * Checks the TLS certificate of a configured website and turns its expiry, signature algorithm,
 * host-name match and intermediate chain into an agent result. The agent reads its parameters and
 * passes them to SSLCertificateFuncs, which fetches certificate data from the process-wide
 * SslManager singleton, rates each part and writes a text summary into the result message.
 * SslManager makes an HTTPS request that accepts any server certificate, then reads the
 * certificate from the request's ServicePoint and compares its subject alternative names with the
 * host. It returns an SSLCertData tree of leaf and intermediates. Certificate fetches are
 * serialised by a static lock, and the mismatch flag is shared state on the singleton, so it must
 * be read right after the fetch.
 */
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.SSLCertifcateExpriationAgent
{
    /// <summary>
    /// Agent reference class.
    /// </summary>
    [QuaneVex.DataTypes.Agents.AgentAttribute("SSLCertifcateExpriationAgent",
                       "7E217EB8-57B2-4b54-AF9B-2EA670D38B99", true,
                       Author = "Alex Example",
                       Version = "1.0.511.0",
                       CreateDate = "22.03.2013",
                       Category = "Operating System")]
    public class SSLCertifcateExpriationAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SSLCertifcateExpriationAgent));
        /// <summary>
        /// One helper per agent instance; its expirationDate field is overwritten on each call.
        /// </summary>
        SSLCertificateFuncs funcs = new SSLCertificateFuncs();

        /// <summary>
        /// Checks the SSL certificate of the configured website.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // Created before the parameter check so that the not-configured path can still return
            // a result carrying this agent's Guid.
            QuaneVex.DataTypes.Agents.Result result = new QuaneVex.DataTypes.Agents.Result("main", 101, this.Guid);
            //check if a website to check was given
            if (no_arguments())
            {
                // Reached when website or expireDays is empty; no network call is made.
                result.State = QuaneVex.DataTypes.Agents.ResultState.NotConfigured;
                return result;
            }

            try
            {
                //gather the needed arguments

                //website
                String website = Parameter["website"];

                //expiration date
                int days = 30;
                // int.TryParse always assigns its out value, so a non-numeric expireDays gives 0
                // days rather than 30.
                int.TryParse(Parameter["expireDays"], out days);

                //error on mismatch
                bool mismatchIsError = true;
                // Any exception while reading this optional parameter leaves the default of true.
                // A value that bool.TryParse rejects sets it to false, because TryParse always
                // assigns its out value.
                try
                {
                    if (!isParameterEmpty("mismatchIsError"))
                    {
                        bool.TryParse(Parameter["mismatchIsError"], out mismatchIsError);
                    }
                }
                catch (Exception)
                {
                }

                //sigAlgoConfigList
                string mustApplyToThisAlgorithms = string.Empty;
                // Stays an empty string when the parameter is absent. The raw text is passed on
                // and parsed into a list by the callee.
                try
                {
                    if (!isParameterEmpty("mustApplyToThisAlgorithms"))
                    {
                        mustApplyToThisAlgorithms = Parameter["mustApplyToThisAlgorithms"];
                    }
                }
                catch (Exception)
                {
                }

                //ignore intermediate cert
                bool ignoreIntermediate = false;
                // Defaults to false, so intermediates are rated unless this is explicitly "true".
                // As above, an unparsable value also ends up false.
                try
                {
                    if (!isParameterEmpty("ignoreIntermediate"))
                    {
                        bool.TryParse(Parameter["ignoreIntermediate"], out ignoreIntermediate);
                    }
                }
                catch (Exception)
                {
                }

                // The same result object is handed in and the returned one replaces it, so values
                // added by the callee end up on this result.
                result = funcs.getSSLCertificateTime(website, days, mismatchIsError, mustApplyToThisAlgorithms, ignoreIntermediate, this.ContainerLink, result);
            }
            catch (Exception msg)
            {
                // Only exceptions from parameter gathering or ones that escape
                // getSSLCertificateTime land here; the callee catches most of its own failures.
                log4.Error("SSLCertification action", msg);
                result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our SSL Certificate check";
                result.addValue("unknownInitErr", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Unknown));
            }
            // Added on every path except not-configured, mirroring whatever State the result ended
            // with. For example, Unknown after an expiring certificate.
            result.addValue("summary", new QuaneVex.DataTypes.Agents.ResultValue(result.State));
            log4.Debug("result ssl> " + result);
            return result;
        }

        /// <summary>
        /// True when either required parameter is empty. The optional parameters are not checked
        /// here.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("website") || isParameterEmpty("expireDays"))
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Rates the certificate data from SslManager and builds both structured result values and the
    /// human-readable message. It sets result.State only to Unknown. When nothing fails, the state
    /// is left as it was on the result passed in.
    /// </summary>
    public class SSLCertificateFuncs
    {
        ManualResetEvent oSignalEvent = new ManualResetEvent(false);
        String subject = string.Empty;
        /// <summary>
        /// Static, so it serialises certificate fetches across every instance in the process. That
        /// matters because SslManager keeps per-request state in one shared object.
        /// </summary>
        private static readonly object requestLock = new object();
        /// <summary>
        /// Holds the expiry last examined. It is first the leaf's, then overwritten by each
        /// intermediate's inside the loop.
        /// </summary>
        DateTime expirationDate = DateTime.MinValue;
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SSLCertifcateExpriationAgent));

        /// <summary>
        /// Convenience overload with intermediates rated and no container link. If the direct fetch
        /// throws, the link fallback then throws ArgumentNullException, which ends in the noCert
        /// branch.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getSSLCertificateTime(String website, int minDaysTillExpiration, bool mismatchIsError, string mustApplyToThisAlgorithmsRAW, QuaneVex.DataTypes.Agents.Result result)
        {
            return getSSLCertificateTime(website, minDaysTillExpiration, mismatchIsError, mustApplyToThisAlgorithmsRAW, false, null, result);
        }

        /// <summary>
        /// Fetches the certificate, then rates it in this order: host mismatch, days to expiry,
        /// signature algorithm, then each intermediate. Each failing check sets result.State to
        /// Unknown. Exceptions are caught at two levels and recorded as noCert or unknownErr
        /// values, so callers get a result rather than an exception.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getSSLCertificateTime(String website, int minDaysTillExpiration, bool mismatchIsError, string mustApplyToThisAlgorithmsRAW, bool ignoreIntermediate, IContainerLink link, QuaneVex.DataTypes.Agents.Result result)
        {
            // Collects one line per finding and becomes result.Message at the end on every path.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SSL Certificate Overview");
            sb.AppendLine("------------------------------------------------");

            SSLCertData data = null;
            bool websiteMismatch = false;

            // Parsed before the try block. When the resulting list is empty, algorithms are only
            // reported as Info and never fail the check.
            var allowedSigAlgos = QuaneVex.Agents.Helpers.OCC.OCCRemoteListParser.parseRemoteList(mustApplyToThisAlgorithmsRAW);
            try
            {
                // Waits while another caller has a request in flight on the shared manager.
                // maxTries is incremented before each sleep and checked after it, so at most four
                // sleeps of 5 to 25 seconds happen, then the code proceeds anyway.
                SslManager sslman = SslManager.Instance;
                int maxTries = 0;
                while (sslman.IsInRequest)
                {
                    Random rnd = new Random();
                    maxTries++;
                    System.Threading.Thread.Sleep(rnd.Next(5000, 25000));
                    if (maxTries > 3)
                    {
                        break;
                    }
                }

                try
                {
                    // Adds TLS 1.2 to the process-wide protocol set without removing protocols
                    // already enabled.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.ServicePointManager.SecurityProtocol | System.Net.SecurityProtocolType.Tls12;

                    // The fetch and the read of the mismatch flag happen under the same static
                    // lock, so no other caller can reset the flag in between.
                    lock (requestLock)
                    {
                        try
                        {
                            // Most failures inside getSSHCertificate are caught there and come
                            // back as null rather than an exception. This means the fallback below
                            // runs only when an exception escapes it.
                            data = sslman.getSSHCertificate(website, false);
                        }
                        catch (Exception e)
                        {
                            log4.Debug("Normal Webrequest failed. Trying with Containerlink. Exception msg: " + e.Message);
                            try
                            {
                                // A failure here is rethrown and caught by the handler further
                                // down, which records a noCert value.
                                data = sslman.getSSHCertificateViaLink(website, false, link);
                            }
                            catch (Exception e2)
                            {
                                throw e2;
                            }
                        }
                        // The manager sets this during the fetch and can still return data when it
                        // is true, which is how a mismatching certificate reaches the branch
                        // below.
                        websiteMismatch = sslman.WebsiteMismatch;
                    }

                    if (data != null)
                    {
                        // The flag was read from the singleton right after the call, under the
                        // same lock, so it belongs to this request.
                        if (websiteMismatch)
                        {
                            // A mismatch is recorded with the found subject and expiry. Only when
                            // mismatchIsError is true does it also turn the overall state to
                            // Unknown; otherwise it is marked Info.
                            QuaneVex.DataTypes.Agents.ResultValue mismatchValue = null;
                            if (mismatchIsError)
                            {
                                result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                                mismatchValue = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Unknown);
                            }
                            else
                            {
                                mismatchValue = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Info);
                            }

                            sb.AppendLine("--ERROR: SSL certificate found, but not for the given website! (some other application or device interfered, like a router or proxy)");
                            sb.AppendLine("------Found certificate is: " + data.Name + " , expiration date: " + data.ExpiryDate.ToString());
                            sb.AppendLine();
                            sb.AppendLine("We advice you to manually call the website from the system where the sensor is beeing executed, in order to get further error details!");
                            mismatchValue.addValue("date", data.ExpiryDate);
                            mismatchValue.addValue("subject", data.Name);
                            result.addValue("mismatch", mismatchValue);
                        }
                        // Expiry rating still runs for a mismatching certificate, so both findings
                        // appear in the message.
                        expirationDate = data.ExpiryDate;

                        // TimeSpan.Days truncates toward zero. For example, 29.9 days left gives
                        // 29, and 12 hours past expiry gives 0, not -1.
                        long daysLeft = (expirationDate - DateTime.Now).Days;

                        QuaneVex.DataTypes.Agents.ResultValue val = null;

                        //initial expiration date check
                        bool state = false;
                        // With minDaysTillExpiration 30, a daysLeft of 29 fails and 30 passes. The
                        // local state flag tracks whether this certificate failed any check, for
                        // its summaryState.
                        if (daysLeft < minDaysTillExpiration)
                        {
                            result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                            val = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Unknown);
                            state = true;
                            // Only a whole day or more past expiry counts as expired here. A
                            // certificate expired by a few hours falls into the "only 0 days left"
                            // message.
                            if (daysLeft < 0)
                            {
                                sb.AppendLine("--ERROR: SSL certificate for the website " + website + " is expired!! Expiration Date was " + expirationDate.ToString());
                            }
                            else
                            {
                                sb.AppendLine("--ERROR: SSL certificate for the website " + website + " has only " + daysLeft.ToString() + " days left! Expiration Date is " + expirationDate.ToString());
                            }
                        }
                        else
                        {
                            val = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.OK);
                            sb.AppendLine("--OK: SSL certificate for the website " + website + " has still " + daysLeft.ToString() + " left! Expiration Date is " + expirationDate.ToString());
                        }

                        //check allowed signature algos
                        if (!string.IsNullOrEmpty(data.SignatureAlgorithm))
                        {
                            if (allowedSigAlgos.Count > 0)
                            {
                                // Matches the certificate's algorithm friendly name against the
                                // list case-insensitively.
                                if (allowedSigAlgos.FindIndex(x => x.Equals(data.SignatureAlgorithm, StringComparison.OrdinalIgnoreCase)) != -1)
                                {
                                    val.addValue("algState", QuaneVex.DataTypes.Agents.ResultState.OK);
                                    sb.AppendLine("--OK: Signature algorithm is " + data.SignatureAlgorithm);
                                }
                                else
                                {
                                    result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                                    state = true;
                                    val.addValue("algState", QuaneVex.DataTypes.Agents.ResultState.Unknown);
                                    sb.AppendLine("--Error: Signature algorithm is " + data.SignatureAlgorithm);
                                }
                            }
                            else
                            {
                                val.addValue("algState", QuaneVex.DataTypes.Agents.ResultState.Info);
                                sb.AppendLine("--INFO: Signature algorithm is " + data.SignatureAlgorithm);
                            }
                            val.addValue("alg", data.SignatureAlgorithm);
                        }
                        else if (allowedSigAlgos.Count > 0)
                        {
                            val.addValue("algState", QuaneVex.DataTypes.Agents.ResultState.Unknown);
                            result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                            state = true;
                        }
                        else
                        {
                            val.addValue("algState", QuaneVex.DataTypes.Agents.ResultState.Info);
                        }

                        // summaryState reflects any failure of expiry or algorithm for this
                        // certificate; mismatch is tracked separately.
                        if (state)
                        {
                            state = true;
                            val.addValue("summaryState", QuaneVex.DataTypes.Agents.ResultState.Unknown);
                        }
                        else
                        {
                            val.addValue("summaryState", QuaneVex.DataTypes.Agents.ResultState.OK);
                        }

                        // Adds an over3000 marker when more than 3000 days remain.
                        if (daysLeft > 3000)
                        {
                            val.addValue("over3000", "true");
                        }

                        //values
                        val.addValue("website", website);
                        val.addValue("daysLeft", daysLeft);
                        val.addValue("date", expirationDate);
                        // The leaf's values go under certInfo. The val variable is then reused for
                        // each intermediate below.
                        result.addValue("certInfo", val);

                        // The list is filled only when the host matched and the chain was walked.
                        // Otherwise it is the empty list from SSLCertData, and this block is
                        // skipped.
                        if (data.IntermediateDataList.Count > 0)
                        {
                            List<QuaneVex.DataTypes.Agents.ResultValue> items = new List<QuaneVex.DataTypes.Agents.ResultValue>();

                            int succCount = 0;
                            foreach (SSLCertData icert in data.IntermediateDataList)
                            {
                                // state is reset per intermediate, so each item's summaryState
                                // reflects only its own expiry.
                                expirationDate = icert.ExpiryDate;
                                long daysLeftInterMed = (expirationDate - DateTime.Now).Days;
                                state = false;
                                // An expiring intermediate fails the result here even if it is
                                // later left out of items for lacking an algorithm.
                                if (!ignoreIntermediate)
                                {

                                    if (daysLeftInterMed < minDaysTillExpiration)
                                    {
                                        result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                                        val = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Unknown);
                                        state = true;
                                        if (daysLeftInterMed < 0)
                                        {
                                            sb.AppendLine("--ERROR: SSL certificate for the inter cert " + icert.Name + " is expired!! Expiration Date was " + expirationDate.ToString());
                                        }
                                        else
                                        {
                                            sb.AppendLine("--ERROR: SSL certificate for the inter cert " + icert.Name + " has only " + daysLeftInterMed.ToString() + " days left! Expiration Date is " + expirationDate.ToString());
                                        }
                                    }
                                    else
                                    {
                                        val = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.OK);
                                        sb.AppendLine("--OK: SSL certificate for the inter cert  " + website + " has still " + daysLeftInterMed.ToString() + " left! Expiration Date is " + expirationDate.ToString());
                                    }
                                }
                                else
                                {
                                    // With ignoreIntermediate, intermediates are reported as Info
                                    // only and never change result.State.
                                    val = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Info);
                                    sb.AppendLine("--Info: SSL certificate for the inter cert  " + website + " has still " + daysLeftInterMed.ToString() + " left! Expiration Date is " + expirationDate.ToString());
                                }

                                //signature algo
                                if (!string.IsNullOrEmpty(icert.SignatureAlgorithm))
                                {
                                    val.addValue("algState", QuaneVex.DataTypes.Agents.ResultState.Info);
                                    sb.AppendLine("--INFO: Signature algorithm is " + icert.SignatureAlgorithm);
                                    val.addValue("alg", icert.SignatureAlgorithm);

                                    if (ignoreIntermediate)
                                    {
                                        // Written as the string "Info", unlike the other
                                        // summaryState values, which are ResultState values.
                                        val.addValue("summaryState", "Info");
                                        // succCount counts items that are either ignored or within
                                        // the expiry limit, for comparison with items.Count below.
                                        succCount++;
                                    }
                                    else
                                    {
                                        if (state)
                                        {
                                            state = true;
                                            val.addValue("summaryState", QuaneVex.DataTypes.Agents.ResultState.Unknown);
                                        }
                                        else
                                        {
                                            val.addValue("summaryState", QuaneVex.DataTypes.Agents.ResultState.OK);
                                            succCount++;
                                        }
                                    }

                                    if (daysLeftInterMed > 3000)
                                    {
                                        val.addValue("over3000", "true");
                                    }

                                    val.addValue("name", icert.Name);
                                    val.addValue("daysLeft", daysLeftInterMed);
                                    val.addValue("date", expirationDate);

                                    items.Add(val);
                                }
                            }


                            // No holder is added when no intermediate produced an item.
                            if (items.Count > 0)
                            {
                                QuaneVex.DataTypes.Agents.ResultValue interCertHolder = null;

                                if (ignoreIntermediate)
                                {
                                    interCertHolder = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Info);
                                }
                                else
                                {
                                    // The holder is OK only when every item passed. For example,
                                    // with 3 items and succCount 2, it is Unknown and the result
                                    // is set to Unknown.
                                    if (items.Count == succCount)
                                    {
                                        interCertHolder = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.OK);
                                    }
                                    else
                                    {
                                        interCertHolder = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Unknown);
                                        result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                                    }
                                }

                                // Reports how many intermediate items passed, alongside the items
                                // themselves.
                                interCertHolder.addValue("succCnt", succCount);

                                // Each item is added under the same key, items, on the holder.
                                items.ForEach(delegate (QuaneVex.DataTypes.Agents.ResultValue items2)
                                {
                                    interCertHolder.addValue("items", items2);
                                });

                                result.addValue("interCertInfo", interCertHolder);
                            }

                        }

                    }
                    else
                    {
                        // Reached when the fetch returned null without throwing, for example when
                        // no certificate was captured or the request failed with a non-tolerated
                        // status.
                        QuaneVex.DataTypes.Agents.ResultValue val = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Unknown);
                        val.addValue("website", website);
                        result.addValue("noCert", val);
                        result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                        sb.AppendLine("--ERROR: No SSL certificate was returned for the website " + website);
                    }
                }
                catch (Exception msg)
                {
                    // Catches exceptions from both fetch attempts and from rating. The exception
                    // message is stored under msg next to the website.
                    QuaneVex.DataTypes.Agents.ResultValue val = new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Unknown);
                    val.addValue("website", website);
                    log4.Debug("GetSSHCertificate(), Error: " + msg.Message);
                    log4.Debug("Detailed exception: ", msg);
                    val.addValue("msg", msg.Message);
                    result.addValue("noCert", val);
                    result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                    sb.AppendLine("--ERROR: No SSL certificate was returned for the website " + website);
                }
            }
            catch (Exception e)
            {
                // Outer safety net; stores only an unknownErr marker, without the exception text.
                log4.Error("SSL Certificate do stuff", e);
                result.addValue("unknownErr", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Unknown));
                result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                sb.AppendLine("--An unknown error has occured during the SSL certificate check");
            }
            // Set on every path, so the message always holds the header plus whatever findings
            // were appended.
            result.Message = sb.ToString();
            return result;
        }
    }

    /// <summary>
    /// Plain holder for one certificate: subject, expiry, signature algorithm friendly name and,
    /// for the leaf, its intermediates.
    /// </summary>
    public class SSLCertData
    {
        private string name = string.Empty;
        private DateTime expiryDate;
        /// <summary>
        /// Initialised to an empty list so that Count checks work for certificates whose chain was
        /// never walked.
        /// </summary>
        private List<SSLCertData> intermediateDataList = new List<SSLCertData>();
        private string signatureAlgorithm = string.Empty;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public DateTime ExpiryDate
        {
            get { return expiryDate; }
            set { expiryDate = value; }
        }
        public string SignatureAlgorithm
        {
            get { return signatureAlgorithm; }
            set { signatureAlgorithm = value; }
        }

        public List<SSLCertData> IntermediateDataList
        {
            get { return intermediateDataList; }
            set { intermediateDataList = value; }
        }
    }

    /// <summary>
    /// Fetches a server certificate over HTTPS and checks that it names the requested host. It is a
    /// lazily created singleton, so its request flag, mismatch flag, last data and wait event are
    /// shared by every caller in the process.
    /// </summary>
    class SslManager
    {
        /// <summary>
        /// Created on first access to Instance and kept for the process lifetime.
        /// </summary>
        private static SslManager instance;
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SSLCertifcateExpriationAgent));
        /// <summary>
        /// Starts unsignalled and is set by the waitForCert helper thread. Nothing in this class
        /// resets it, so after the first signal it stays set for later calls.
        /// </summary>
        ManualResetEvent oSignalEvent = new ManualResetEvent(false);
        private SslManager()
        {
        }
        /// <summary>
        /// True while a fetch method is running. Callers poll it through IsInRequest before
        /// requesting.
        /// </summary>
        bool inReq = false;
        bool websiteMismatch = false;

        SSLCertData data = null;

        /// <summary>
        /// Creates the single instance on first use without locking.
        /// </summary>
        public static SslManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SslManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Polled by SSLCertificateFuncs to delay a new request while one is in progress.
        /// </summary>
        public bool IsInRequest
        {
            get
            {
                return inReq;
            }
            set
            {
                inReq = value;
            }
        }

        public bool WebsiteMismatch
        {
            get { return websiteMismatch; }
            set { websiteMismatch = value; }
        }

        /// <summary>
        /// Requests the site with certificate validation disabled and reads the server certificate
        /// from the ServicePoint. It checks the certificate's names against the host and, on a
        /// match, walks its chain for intermediates. It returns null when no certificate was
        /// captured or the request failed with a non-tolerated status. On a name mismatch it
        /// returns the leaf data with WebsiteMismatch set. ignorePolicyErrors is not read.
        /// </summary>
        public SSLCertData getSSHCertificate(String website, bool ignorePolicyErrors)
        {
            if (!website.Contains("https://"))
                website = "https://" + website;

            // Set before the try block and cleared after the finally block, so it stays true only
            // while this method runs.
            inReq = true;

            // Cleared so that a failed request cannot return data from an earlier call on the
            // shared instance.
            data = null;

            HttpWebResponse response = null;

            //initiate website mismatch with false (even if there is none)
            websiteMismatch = false;

            try
            {
                // The ServicePoint is obtained before the request. After the request, its
                // Certificate property holds the certificate the server presented.
                ServicePoint sp = ServicePointManager.FindServicePoint(new Uri(website));

                try
                {
                    // If the runtime rejects the combined TLS 1.2/1.3 value, SystemDefault is
                    // OR-ed in instead.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                }
                catch (Exception)
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.SystemDefault;
                }

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(website);

                // Accepting every certificate lets the handshake complete for expired, self-signed
                // or misnamed certificates, so they can still be inspected.
                request.ServerCertificateValidationCallback += delegate(object o, X509Certificate x, X509Chain y, System.Net.Security.SslPolicyErrors ssl)
                    {
                        return true;
                    };
                log4.Debug("Comparism Website: " + website);
                request.AllowAutoRedirect = true;
                // The helper thread sleeps 20 seconds and then sets the event, so on the first
                // call this blocks about 20 seconds before the request is sent. The 25-second
                // timeout is an upper bound.
                Thread thr = new Thread(new ThreadStart(waitForCert));
                thr.Start();
                oSignalEvent.WaitOne(25000);
                try
                {
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException webEx)
                    {
                        log4.Debug("SSLCertificateAgent getResponse webEx", webEx);
                        log4.Debug("WebException status: " + webEx.Status.ToString());
                        // These statuses are tolerated because the handshake may already have
                        // produced a certificate, which is read from the ServicePoint below. Any
                        // other status is rethrown.
                        if (webEx.Status != WebExceptionStatus.TrustFailure && webEx.Status != WebExceptionStatus.Success && webEx.Status != WebExceptionStatus.Pending && webEx.Status != WebExceptionStatus.ProtocolError && webEx.Status != WebExceptionStatus.ServerProtocolViolation
                            //allow name mismatch -> check by app
                            && webEx.Status != WebExceptionStatus.SecureChannelFailure)
                        {
                            throw webEx;
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("SSLCertificateAgent getResponse", e);
                        // Rethrown exceptions are swallowed by the outer catch, so the method
                        // returns null instead of throwing.
                        throw e;
                    }
                }
                finally
                {
                    if (response != null)
                    {
                        response.Close();
                    }
                }

                // Null when no TLS handshake took place on this service point.
                if (sp.Certificate != null)
                {
                    data = new SSLCertData();
                    // GetExpirationDateString returns the expiry as a local-time string, which is
                    // parsed back into a DateTime with the current culture.
                    data.ExpiryDate = DateTime.Parse(sp.Certificate.GetExpirationDateString());
                    data.Name = sp.Certificate.Subject;

                    try
                    {
                        // X509Certificate2 is needed for the signature algorithm and the
                        // extensions. The plain copy supplies only the issuer.
                        X509Certificate cert = new X509Certificate(sp.Certificate);
                        string certIssuer = cert.Issuer;
                        X509Certificate2 cert2 = new X509Certificate2(sp.Certificate);
                        string signAlgo = cert2.SignatureAlgorithm.FriendlyName;
                        data.SignatureAlgorithm = signAlgo;

                        string SANValue = string.Empty;

                        try
                        {
                            // Reads the subject alternative name extension as multi-line text. If
                            // it is absent or unreadable, SANValue stays empty and the simple-name
                            // fallback below is used.
                            SANValue = cert2.Extensions["2.5.29.17"].Format(true);
                        }
                        catch (Exception sanEx)
                        {
                            log4.Debug("Could not read SAN / TSL Extension 2.5.29.17", sanEx);
                        }

                        // Each line holds one name entry; a certificate without the extension
                        // gives an empty array.
                        string[] output = SANValue.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                        bool found = false;

                        // Falls back to the certificate's simple name, usually its common name, as
                        // the only value to compare.
                        if (output.Length == 0)
                        {
                            try
                            {
                                var simpName = cert2.GetNameInfo(X509NameType.SimpleName, false);
                                output = new string[] { simpName };
                            }
                            catch (Exception gniEx)
                            {
                                log4.Debug("IssuedTo, GetNameInfo fallback failed", gniEx);
                            }
                        }

                        log4.Debug("Starting to compare...");
                        // Sets found on the first matching entry but keeps looping; the result
                        // depends only on whether any entry matched.
                        foreach (string compareValue in output)
                        {
                            log4.Debug("comparing " + compareValue + " with website " + website);

                            string curCompare = compareValue;

                            // Strips everything up to the first equals sign, for example "DNS
                            // Name=example.com" becomes "example.com". A value without one is left
                            // unchanged, since IndexOf returns -1 and the removal length is 0.
                            curCompare = curCompare.Remove(0, curCompare.IndexOf("=") + 1);
                            if (curCompare.StartsWith("*"))
                            {
                                curCompare = curCompare.Replace("*", "");
                                if (website.ToLower().Contains(curCompare.ToLower()))
                                {
                                    found = true;
                                }
                            }
                            else
                            {
                                string wwwVersion = website.Replace("https://", "");
                                if (wwwVersion.Contains("/"))
                                {
                                    wwwVersion = wwwVersion.Substring(0, wwwVersion.IndexOf("/"));
                                }
                                string rawVersion = wwwVersion.Replace("www.", "");
                                //read off ports if any
                                if (rawVersion.Contains(":"))
                                {
                                    try
                                    {
                                        // Cuts at the last colon, so rawVersion "example.com:8443"
                                        // becomes "example.com". wwwVersion keeps its port.
                                        rawVersion = rawVersion.Substring(0, rawVersion.LastIndexOf(":"));
                                    }
                                    catch
                                    {
                                        log4.Debug("Could not cut port away, using " + rawVersion + " instead.");
                                    }
                                }

                                log4.Debug("Detailled: website.ToLower(" + website.ToLower() + ") == compareValue.ToLower(" + curCompare.ToLower() + ") ");
                                log4.Debug("Detailled: wwwVersion.ToLower(" + wwwVersion.ToLower() + ") == compareValue.ToLower(" + curCompare.ToLower() + ") ");
                                log4.Debug("Detailled: rawVersion.ToLower(" + rawVersion.ToLower() + ") == compareValue.ToLower(" + curCompare.ToLower() + ") ");

                                // Any of the full URL, the host with www or the host without www
                                // and port may equal the entry, ignoring case.
                                if (website.ToLower() == curCompare.ToLower() || wwwVersion.ToLower() == curCompare.ToLower() || rawVersion.ToLower() == curCompare.ToLower())
                                {
                                    found = true; ;
                                }
                            }
                        }

                        // The thrown exception is caught by this try's own handler below. As a
                        // result, data is still returned with the leaf's name, expiry and
                        // algorithm, WebsiteMismatch is true, and the intermediate list stays
                        // empty.
                        if (!found)
                        {
                            log4.Debug("Website certificate does not match to the original URL");
                            websiteMismatch = true;
                            throw new System.Exception("Website mismatch occured");
                        }
                        else
                        {
                            websiteMismatch = false;

                            log4.Debug("GOOD: Website certificate does match to the original URL");
                            //we have a ssl certificate and website, validate the chain as well now
                            X509Chain chain = new X509Chain();
                            // Unknown roots are tolerated and revocation is checked online for the
                            // whole chain. The elements are read whatever Build returns.
                            chain.ChainPolicy.VerificationFlags |= X509VerificationFlags.AllowUnknownCertificateAuthority;
                            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                            chain.Build(cert2);

                            data.IntermediateDataList = new List<SSLCertData>();
                            // ChainElements includes the leaf itself, so it is filtered out by
                            // comparing subjects.
                            if (chain.ChainElements.Count > 0)
                            {
                                var chainEnum = chain.ChainElements.GetEnumerator();
                                while (chainEnum.MoveNext())
                                {
                                    var element = chainEnum.Current;
                                    var inter = validIntermedData(element.Certificate);
                                    // Any element whose subject equals the leaf's subject is
                                    // skipped, including a duplicate entry.
                                    if (!inter.Name.Equals(data.Name))
                                    {
                                        // Keeps only the first comma-separated part of the
                                        // subject; for example, "CN=Example CA, O=Org" becomes
                                        // "CN=Example CA".
                                        string[] names = inter.Name.Split(',');
                                        inter.Name = names[0];
                                        data.IntermediateDataList.Add(inter);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors after the leaf's name and expiry were set still return that
                        // partial data. Intermediates, algorithm or mismatch state may be missing.
                        log4.Debug("SSL Certi, website matching , intermediate", e);
                    }
                }
                else
                {
                    // No certificate was captured, so callers get null and report noCert.
                    data = null;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (response != null)
                    {
                        response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            // Cleared on every path through the try block, including swallowed failures.
            inReq = false;

            return data;
        }

        /// <summary>
        /// Builds an SSLCertData from one chain element. The algorithm stays an empty string if it
        /// cannot be read, which keeps the element out of the items list in SSLCertificateFuncs.
        /// </summary>
        SSLCertData validIntermedData(X509Certificate2 cert)
        {
            SSLCertData data = new SSLCertData();
            data.ExpiryDate = DateTime.Parse(cert.GetExpirationDateString());
            data.Name = cert.Subject;
            try
            {
                X509Certificate2 cert2 = new X509Certificate2(cert);
                string signAlgo = cert2.SignatureAlgorithm.FriendlyName;
                data.SignatureAlgorithm = signAlgo;
            }
            catch (Exception)
            {
            }

            return data;
        }



        /// <summary>
        /// Same request and name check as getSSHCertificate, with these differences: no simple-name
        /// fallback, no port stripping and no chain walk. The returned data never has
        /// intermediates. The link is only checked for null, and ignorePolicyErrors is not read.
        /// </summary>
        public SSLCertData getSSHCertificateViaLink(String website, bool ignorePolicyErrors, IContainerLink link)
        {
            // Thrown before inReq is set, so the in-request flag is not touched when no link is
            // given.
            if (link == null)
            {
                throw new ArgumentNullException("link", "No IContainerLink available");
            }

            if (!website.Contains("https://"))
                website = "https://" + website;

            inReq = true;

            data = null;

            HttpWebResponse response = null;

            //initiate website mismatch with false (even if there is none)
            websiteMismatch = false;

            try
            {
                ServicePoint sp = ServicePointManager.FindServicePoint(new Uri(website));
                // Only TLS 1.2 is added here, unlike the direct method.
                ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(website);

                request.ServerCertificateValidationCallback += delegate(object o, X509Certificate x, X509Chain y, System.Net.Security.SslPolicyErrors ssl)
                    {
                        return true;
                    };
                log4.Debug("Comparism Website: " + website);
                request.AllowAutoRedirect = true;
                Thread thr = new Thread(new ThreadStart(waitForCert));
                thr.Start();
                // Waits on the same shared event as the direct method; once it has been set, this
                // returns immediately.
                oSignalEvent.WaitOne(25000);
                try
                {
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                        var proxy = NetworkTools.SelectedProxy;
                    }
                    catch (WebException webEx)
                    {
                        log4.Debug("SSLCertificateAgent getResponse webEx", webEx);
                        log4.Debug("WebException status: " + webEx.Status.ToString());
                        if (webEx.Status != WebExceptionStatus.TrustFailure && webEx.Status != WebExceptionStatus.Success && webEx.Status != WebExceptionStatus.Pending && webEx.Status != WebExceptionStatus.ProtocolError && webEx.Status != WebExceptionStatus.ServerProtocolViolation && webEx.Status != WebExceptionStatus.SecureChannelFailure)
                        {
                            throw webEx;
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("SSLCertificateAgent getResponse", e);
                        throw e;
                    }
                }
                finally
                {
                    if (response != null)
                    {
                        response.Close();
                    }
                }

                if (sp.Certificate != null)
                {
                    data = new SSLCertData();
                    data.ExpiryDate = DateTime.Parse(sp.Certificate.GetExpirationDateString());
                    data.Name = sp.Certificate.Subject;

                    try
                    {
                        X509Certificate2 cert = new X509Certificate2(sp.Certificate);
                        string signAlgo = cert.SignatureAlgorithm.FriendlyName;
                        data.SignatureAlgorithm = signAlgo;
                        // Unlike the direct method, this lookup is not guarded on its own. A
                        // certificate without the extension drops into the empty catch below,
                        // returning data with WebsiteMismatch still false.
                        string SANValue = cert.Extensions["2.5.29.17"].Format(true);

                        string[] output = SANValue.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                        bool found = false;

                        // Without port stripping, a website with an explicit port matches an exact
                        // entry only through a wildcard.
                        foreach (string compareValue in output)
                        {
                            string curCompare = compareValue;

                            curCompare = curCompare.Remove(0, curCompare.IndexOf("=") + 1);
                            if (curCompare.StartsWith("*"))
                            {
                                curCompare = curCompare.Replace("*", "");
                                if (website.ToLower().Contains(curCompare.ToLower()))
                                {
                                    found = true;
                                }
                            }
                            else
                            {
                                string wwwVersion = website.Replace("https://", "");
                                if (wwwVersion.Contains("/"))
                                {
                                    wwwVersion = wwwVersion.Substring(0, wwwVersion.IndexOf("/"));
                                }
                                string rawVersion = wwwVersion.Replace("www.", "");
                                if (website.ToLower() == curCompare.ToLower() || wwwVersion.ToLower() == curCompare.ToLower() || rawVersion.ToLower() == curCompare.ToLower())
                                {
                                    found = true;
                                }
                            }
                        }

                        // The exception is swallowed by the empty catch below, so data is still
                        // returned with WebsiteMismatch true.
                        if (!found)
                        {
                            log4.Debug("Website certificate does not match to the original URL");
                            websiteMismatch = true;
                            throw new System.Exception("Website mismatch occured");
                        }
                        else
                        {
                            websiteMismatch = false;

                            log4.Debug("GOOD: Website certificate does match to the original URL");
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                else
                {
                    data = null;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (response != null)
                    {
                        response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            inReq = false;

            return data;
        }

        /// <summary>
        /// Runs on its own thread; it sleeps 20 seconds and then releases anything waiting on
        /// oSignalEvent.
        /// </summary>
        private void waitForCert()
        {
            System.Threading.Thread.Sleep(20000);
            oSignalEvent.Set();
        }
    }

}
