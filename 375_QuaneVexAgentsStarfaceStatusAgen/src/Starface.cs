/*
 * Turns the raw text responses of a monitored phone system into small data objects: each get
 * method takes one response string, splits it into lines and then into whitespace-separated
 * tokens, and fills a list or object of the property classes declared further down. StarfaceModule
 * carries public fields of those types so a caller can keep one parsed value of each kind
 * together, but none of the parse methods reads or writes those fields. The only state the methods
 * share is the static epoch and limit used to turn Unix timestamps into dates. Most parsers wrap
 * their whole line loop in one try/catch, so the first line that fails to parse ends the loop and
 * whatever was collected up to that point is returned. getNasDisks instead catches per line, and
 * the remaining methods let parse exceptions reach the caller; no method depends on another having
 * been called first.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.Sensor;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;

namespace QuaneVex.Agents.StarfaceStatusAgent
{
    #region #### NEW BECAUSE OF TK ####


    /// <summary>
    /// Holder for one parsed value of each kind; every field starts non-null (empty list, new
    /// object or empty string), so a consumer can read any of them before anything is assigned.
    /// </summary>
    public class StarfaceModule
    {
        /// <summary>
        /// The logger is keyed to StarfaceStatusAgent, so messages from this class appear under the
        /// agent's logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(StarfaceStatusAgent));

        public List<NasDisk> disks = new List<NasDisk>();
        public List<UnixProcess> procs = new List<UnixProcess>();
        public UnixMemory memInfo = new UnixMemory();
        public string mailQueueStatus = string.Empty;
        public StarfaceBasic basicInfo = new StarfaceBasic();
        public StarfaceAccount accountData = new StarfaceAccount();
        public List<StarfaceBackup> backups = new List<StarfaceBackup>();
        public List<StarfacePeer> peers = new List<StarfacePeer>();
        public List<StarfaceSIPProvider> providers = new List<StarfaceSIPProvider>();
        public UnixLoad loadInfo = new UnixLoad();
        public StarfaceFaxQueue faxQueue = new StarfaceFaxQueue();
        public string pbxLog = string.Empty;
        public string supportLog = string.Empty;
        public string updateLog = string.Empty;
        public List<StarfaceInternalModule> internalModules = new List<StarfaceInternalModule>();


        //needed to calculate the last backup date
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Number of seconds between the Unix epoch and DateTime.MaxValue, roughly 2.5e11;
        /// UnixTimeStampToDateTime uses it to decide whether a stamp is in seconds or in
        /// milliseconds.
        /// </summary>
        private static readonly double MaxUnixSeconds = (DateTime.MaxValue - UnixEpoch).TotalSeconds;


        public List<StarfaceInternalModule> getInternalModules(string rsp)
        {
            // Logs the whole raw module response at debug level before parsing.
            log4.Debug("Module part: " + rsp);

            // Lines without a colon are skipped. For every other line the last colon-separated
            // part is the enabled flag and everything before it is the name. There is no try/catch
            // here, so a flag that bool.Parse rejects throws out to the caller.
            List<StarfaceInternalModule> modules = new List<StarfaceInternalModule>();

            // Splitting on "\n" only leaves any "\r" at the end of each line; the Trim on the flag
            // part removes it before parsing.
            foreach (string module in rsp.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (module.Contains(":"))
                {
                    string[] modulestripped = module.Split(':');

                    StarfaceInternalModule mod = new StarfaceInternalModule();

                    // More than two parts means the name itself contains colons, so all parts but
                    // the last are joined back together.
                    if (modulestripped.Length > 2)
                    {
                        //for example dyndnsclient:2.1:3.02
                        string fullModuleName = string.Empty;

                        // Example: "a:b:true" gives parts a, b and true; the loop builds "a:b:"
                        // and the Substring below drops the trailing colon. Unlike the two-part
                        // branch, this name is not trimmed.
                        for (int i = 0; i < modulestripped.Length - 1; i++)
                        {
                            fullModuleName += modulestripped[i] + ":";
                        }

                        fullModuleName = fullModuleName.Substring(0, fullModuleName.Length - 1);

                        mod.Name = fullModuleName;
                        // bool.Parse accepts "true" or "false" in any letter case, so "True\r"
                        // trimmed to "True" parses; any other text throws.
                        mod.Enabled = bool.Parse(modulestripped[modulestripped.Length - 1].Trim());
                    }
                    else
                    {
                        mod.Name = modulestripped[0].Trim();
                        mod.Enabled = bool.Parse(modulestripped[1].Trim());
                    }

                    modules.Add(mod);
                }
            }

            return modules;
        }

        /// <summary>
        /// Converts the SIP response into a list of providers
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public List<StarfaceSIPProvider> getProviders(string rsp)
        {
            // Each non-empty line becomes one provider. Token 0 is the name, token 2 the id and
            // token 4 the status, and the date is rebuilt from the five tokens after the status.
            // This local list shadows the field of the same name, and the field is left untouched.
            // Any exception outside the inner date try, such as a line with fewer than five
            // tokens, ends the loop and returns the providers parsed so far.
            List<StarfaceSIPProvider> providers = new List<StarfaceSIPProvider>();

            try
            {
                foreach (string provider in rsp.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    //fix, Last state changed date can hold a value of Wed, 18 Oct2017 14:54:58 or Wed, 18 Oct 2017 14:54:58.
                    //depends on the UTC offset. The one below only validates for a singel space, if there are 2 it fails.
                    //Because of this we just replace
                    //the double whitespace with a single one for all important values
                    string rawProvider = provider;

                    //getting rid of some missmatching characters
                    if (rawProvider.EndsWith("\r"))
                    {
                        // Replace removes every "\r" in the line, not only the trailing one that
                        // the EndsWith check looked for.
                        rawProvider = rawProvider.Replace("\r", "");
                    }
                    //getting rid of double and tripple and more whitespaces
                    while (rawProvider.Contains("  "))
                    {
                        // One Replace pass can leave double spaces behind (three spaces become
                        // two), so the loop repeats until only single spaces remain.
                        rawProvider = rawProvider.Replace("  ", " ");
                    }

                    // RemoveEmptyEntries also drops the empty tokens a leading or trailing space
                    // would create, so token positions count from the first real word.
                    string[] ProviderValues = rawProvider.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                    StarfaceSIPProvider prov = new StarfaceSIPProvider();

                    // Exactly ten tokens means the status is a single word and the date occupies
                    // tokens 5 to 9.
                    if (ProviderValues.Length == 10)
                    {
                        prov.Name = ProviderValues[0].Trim();
                        prov.Id = ProviderValues[2].Trim() ;
                        prov.Status = ProviderValues[4].Trim();
                        // Tokens shaped like "ddd," "dd" "MMM" "yyyy" "HH:mm:ss" are glued into
                        // "ddd,dd MMMyyyyHH:mm:ss", which matches the exact format below whether
                        // or not the source put a space between month and year.
                        string tmpDate = (ProviderValues[5] + ProviderValues[6] + " " + ProviderValues[7] + ProviderValues[8] + ProviderValues[9]).Trim();
                        // The invariant culture makes English day and month abbreviations parse on
                        // any machine locale. A failure here is not caught locally, so it ends the
                        // whole loop.
                        prov.Date = DateTime.ParseExact(tmpDate, "ddd,dd MMMyyyyHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Any other token count is treated as a status that may span two tokens,
                        // which shifts the date one token to the right (tokens 6 to 10).
                        prov.Name = ProviderValues[0].Trim();
                        prov.Id = ProviderValues[2].Trim();
                        prov.Status = ProviderValues[4].Trim();

                        //Fix for old behaviour, if registered is split up
                        if (prov.Status != "Registered")
                        {
                            // A non-"Registered" status is joined with the following token without
                            // a space. A line with fewer than six tokens throws here and ends the
                            // outer loop.
                            prov.Status = ProviderValues[4].Trim() + ProviderValues[5].Trim();
                        }

                        try
                        {
                            // Fewer than eleven tokens throws IndexOutOfRange inside this try, so
                            // such a provider is still added with Date left at MinValue.
                            string tmpDate = (ProviderValues[6] + ProviderValues[7] + " " + ProviderValues[8] + ProviderValues[9] + ProviderValues[10]).Trim();
                            prov.Date = DateTime.ParseExact(tmpDate, "ddd,dd MMMyyyyHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            //just in case it's Dec.....YYYY instead of Dec.....2018 HH:mm:ss
                            prov.Date = DateTime.MinValue;
                        }
                    }

                    

                    // Providers are added in response order and no duplicate check is made.
                    providers.Add(prov);
                }
            }
            catch(Exception ex)
            {

            }

            return providers;
        }

        /// <summary>
        /// Converts the SIP response into a list of peers
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public List<StarfacePeer> getPeers(string rsp)
        {
            // Lines containing "[Monitored:" are skipped. Token 0 is the name and token 1 the
            // address, and the token count (6 to 10) decides where the status and the optional
            // latency are taken from. Any other count leaves Status empty and Latency at -1. A
            // line with fewer than two tokens or an unparsable latency ends the loop, and the
            // peers collected so far are returned.
            List<StarfacePeer> peers = new List<StarfacePeer>();

            try
            {
                foreach (string peer in rsp.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!peer.Contains("[Monitored:")) //if the peer is not monitored, it's not important
                    {

                        //fix, Last state changed date can hold a value of Wed, 18 Oct2017 14:54:58 or Wed, 18 Oct 2017 14:54:58.
                        //depends on the UTC offset. The one below only validates for a singel space, if there are 2 it fails.
                        //Because of this we just replace
                        //the double whitespace with a single one for all important values
                        string rawPeer = peer;

                        //getting rid of some missmatching characters
                        if (rawPeer.EndsWith("\r"))
                        {
                            rawPeer = rawPeer.Replace("\r", "");
                        }
                        //getting rid of double and tripple and more whitespaces
                        while (rawPeer.Contains("  "))
                        {
                            rawPeer = rawPeer.Replace("  ", " ");
                        }

                        string[] PeerValues = rawPeer.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                        
                        StarfacePeer ps = new StarfacePeer();
                        ps.Name = PeerValues[0].Trim();
                        ps.Address = PeerValues[1].Trim();

                        // Six tokens: no latency, and the status is the last token.
                        if (PeerValues.Length == 6)
                        {
                            ps.Status = PeerValues[5].Trim();
                        }

                        if (PeerValues.Length == 7)
                        {
                            ps.Status = PeerValues[6].Trim();
                        }

                        // Eight tokens are ambiguous. If the last token holds "ms", tokens 6 and 7
                        // are a latency and the status is token 5; otherwise the status is the
                        // last token.
                        if (PeerValues.Length == 8)
                        {
                            if (PeerValues[7].Contains("ms"))
                            {
                                ps.Status = PeerValues[5].Trim();
                                string lat = (PeerValues[6] + PeerValues[7]);
                                // The latency is the text between "(" and "ms". Example: tokens
                                // "(12" and "ms)" join to "(12ms)"; "(" is at index 0 and "ms" at
                                // 3, so Substring(1, 2) gives "12" and Latency becomes 12.
                                ps.Latency = int.Parse(lat.Substring(lat.IndexOf("(") + 1, lat.IndexOf("ms") - lat.IndexOf("(") - 1).Trim());
                            }
                            else
                            {
                                ps.Status = PeerValues[7].Trim();

                            }
                        }

                        // Nine and ten tokens carry the latency in the last two tokens, with the
                        // status directly before them.
                        if (PeerValues.Length == 9)
                        {
                            ps.Status = PeerValues[6];
                            string lat = (PeerValues[7] + PeerValues[8]);
                            ps.Latency = int.Parse(lat.Substring(lat.IndexOf("(") + 1, lat.IndexOf("ms") - lat.IndexOf("(") - 1).Trim());
                        }

                        if (PeerValues.Length == 10)
                        {
                            ps.Status = PeerValues[7];
                            string lat = (PeerValues[8] + PeerValues[9]);
                            ps.Latency = int.Parse(lat.Substring(lat.IndexOf("(") + 1, lat.IndexOf("ms") - lat.IndexOf("(") - 1).Trim());
                        }



                        // Every non-skipped line is added, including one whose token count matched
                        // no branch.
                        peers.Add(ps);
                    }
                }
            }
            catch (Exception ex)
            {

            }

            return peers;
        }

        /// <summary>
        /// Get backup information based on the raw SIP response
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public List<StarfaceBackup> getBackupInfo(string rsp, bool newFormat, int alertDaysSinceLastBackup)
        {
            // Each non-empty line becomes one backup. Splitting on single spaces with
            // StringSplitOptions.None keeps empty tokens, so repeated spaces shift positions. In
            // the new format the name comes from the first three tokens and the timestamp and
            // status from the last two; in the old format the fields are tokens 0, 1 and 2. Any
            // exception outside the inner try ends the loop and returns the backups parsed so far.
            List<StarfaceBackup> backups = new List<StarfaceBackup>();

            try
            {
                foreach (string backup in rsp.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] backupValues = backup.Split(new string[] { " " }, StringSplitOptions.None);
                    StarfaceBackup st = new StarfaceBackup();

                    //New Starface versions use a different format 
                    if (newFormat)
                    {
                        //Part 1 /2 / 3 make up the name
                        for (int i = 0; i < 3; i++)
                        {
                            // A line with fewer than three tokens throws here and ends the loop.
                            string val = backupValues[i];

                            if (val != "1")
                            {
                                // Tokens equal to "1" are dropped and the rest are concatenated
                                // with no separator, so "daily" "1" "nas" gives "dailynas".
                                // TargetName starts as an empty string, which makes += safe.
                                st.TargetName += val;
                            }
                        }

                        st.TargetName = st.TargetName.Trim();

                        //Part -1 and -2 hold the Unix Seconds and the Status
                        try
                        {
                            // If the last token is not a number, long.Parse throws and the catch
                            // below takes that token as the status, leaving Date at MinValue and
                            // DateState empty. Trim also removes a trailing "\r".
                            st.Date = UnixTimeStampToDateTime(long.Parse(backupValues[backupValues.Length - 1].Trim()));
                            st.Status = backupValues[backupValues.Length - 2].Trim();

                            //Set date information
                            bool isDateValid = true;

                            // -1 skips the age check, so DateState stays OK whatever the date.
                            if (alertDaysSinceLastBackup != -1)
                            {
                                //check days since last backup
                                isDateValid = BackupDate.backupValidForTimeSpan(st.Date, alertDaysSinceLastBackup);
                            }

                            if(isDateValid)
                            {
                                // The state is stored as the enum name text rather than as the
                                // enum value.
                                st.DateState = ResultState.OK.ToString(); //default
                            }
                            else
                            {
                                st.DateState = ResultState.Critical.ToString();
                            }
                         
                        }
                        catch (Exception ex)
                        {
                            //Exception thrown if there is no Date attached to the end of the response
                            st.Status = backupValues[backupValues.Length - 1].Trim();
                        }
                    }
                    else
                    {
                        //Old Starface Versions and/or ScaleServer 5 use the old format
                        st.TargetName = backupValues[0].Trim();
                        // The old format has no inner try, so an unparsable timestamp or a line
                        // with fewer than three tokens ends the whole loop.
                        st.Date = UnixTimeStampToDateTime(long.Parse(backupValues[1].Trim()));
                        st.Status = backupValues[2].Trim();

                        //Set date information
                        bool isDateValid = BackupDate.backupValidForTimeSpan(st.Date, alertDaysSinceLastBackup);

                        // Unlike the new format, the age check runs even when
                        // alertDaysSinceLastBackup is -1, and its result alone decides OK or
                        // Critical.
                        if (isDateValid)
                        {
                            st.DateState = ResultState.OK.ToString(); //default
                        }
                        else
                        {
                            st.DateState = ResultState.Critical.ToString();
                        }

                    }

                    // A backup is added even when its timestamp could not be read in the new
                    // format.
                    backups.Add(st);
                }
            }
            catch(Exception ex)
            {

            }

            return backups;
        }

        /// <summary>
        /// Get the log file status based on the raw SIP response. Replaces unsupported characters for the API.
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public string getLogStatus(string rsp)
        {
            // Only "\r\n" pairs are removed, joining the lines with no separator; a lone "\n" or
            // "\r" stays in the text. A null response throws.
            if (rsp.Contains("\r\n"))
            {
                rsp = rsp.Replace("\r\n", "");
            }

            return rsp;
        }

        /// <summary>
        /// Get the mail queue status based on the raw SIP response. Replaces unsupported characters for the API.
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public string getPostfix(string rsp)
        {
            // Same treatment as getLogStatus: "\r\n" pairs are removed and bare "\n" characters
            // are kept.
            if (rsp.Contains("\r\n"))
            {
                rsp = rsp.Replace("\r\n", "");
            }

            return rsp;
        }

        /// <summary>
        /// Get the fax queue status based on the raw SIP response.
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public StarfaceFaxQueue getFaxQueue(string rsp)
        {
            // Starts from the class defaults (Current -1, Warning 5, Critical 10).
            StarfaceFaxQueue fq = new StarfaceFaxQueue();

            string[] responseValues = rsp.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

            // Only a response of exactly four tokens is used, and token 0 is ignored. For example
            // "label 3 5 10" gives Current 3, Warning 5, Critical 10. Any other count returns the
            // defaults, and a non-numeric value throws to the caller.
            if(responseValues.Length == 4)
            {
                fq.Current = int.Parse(responseValues[1]);
                fq.Warning = int.Parse(responseValues[2]);
                fq.Critical = int.Parse(responseValues[3]);
            }

            return fq;
        }

        /// <summary>
        /// Calculates the utctime based on the unix time variable from Linux sockets
        /// </summary>
        /// <param name="unixTimeStamp"></param>
        /// <returns></returns>
        private static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            //values beyond the DateTime range in seconds are treated as milliseconds

            if(unixTimeStamp > MaxUnixSeconds)
            {
                // Stamps above the limit are read as milliseconds: 1,500,000,000,000 exceeds about
                // 2.5e11, so it gives the same instant as 1,500,000,000 seconds.
                return UnixEpoch.AddMilliseconds(unixTimeStamp);
            }

            // The result has DateTimeKind.Utc because the epoch is declared as UTC.
            return UnixEpoch.AddSeconds(unixTimeStamp);
        }

        /// <summary>
        /// Get the user account state based on the SIP response
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public StarfaceAccount getAccountInfo(string rsp)
        {
            // Any line containing "total_accounts" has that text removed and the rest split on
            // "/". For example "total_accounts 12/50" gives Used 12 and Total 50. A later matching
            // line overwrites an earlier one. With no match both stay 0, and a parse failure
            // leaves whatever was already set.
            StarfaceAccount acc = new StarfaceAccount();

            try
            {
                foreach (string node in rsp.Split(new string[] { "\n" }, StringSplitOptions.None))
                {
                    if (node.Contains("total_accounts"))
                    {
                        string[] acCount = node.Replace("total_accounts", "").Trim().Split(new string[] { "/" }, StringSplitOptions.None);

                        acc.Used = Int32.Parse(acCount[0]);
                        acc.Total = Int32.Parse(acCount[1]);
                    }
                }
            }
            catch (Exception ex)
            {

            }

            return acc;
        }

        /// <summary>
        /// Get the general information about the Starface System
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public StarfaceBasic getBasicSFInfo(string rsp)
        {
            // Every line is tested against seven keys; the key text is removed and the trimmed
            // remainder is parsed. For example "known_phones 7" sets KnownPhones to 7. A failed
            // parse stops processing of all remaining lines, so their keys keep defaults, with
            // Version staying null.
            StarfaceBasic sys = new StarfaceBasic();

            try
            {
                foreach (string node in rsp.Split(new string[] { "\n" }, StringSplitOptions.None))
                {
                    //check security info
                    if (node.Contains("password_check"))
                    {
                        // Replace removes every occurrence of the key in the line, not only a
                        // leading one.
                        sys.PasswordCheck = node.Replace("password_check", "").Trim();
                    }

                    if (node.Contains("attack_detection"))
                    {
                        sys.Attack_detection = node.Replace("attack_detection", "").Trim();
                    }

                    if (node.Contains("blacklisted_hosts"))
                    {
                        sys.BlacklistedHosts = Int32.Parse(node.Replace("blacklisted_hosts", "").Trim());
                    }

                    if (node.Contains("autoprovisioning"))
                    {
                        // bool.Parse accepts only "true" or "false", in any letter case.
                        sys.Autoprovisioning = bool.Parse(node.Replace("autoprovisioning", "").Trim());
                    }

                    if (node.Contains("known_phones"))
                    {
                        sys.KnownPhones = Int32.Parse(node.Replace("known_phones", "").Trim());
                    }

                    if (node.Contains("online_phones"))
                    {
                        sys.OnlinePhones = Int32.Parse(node.Replace("online_phones", "").Trim());
                    }

                    if (node.Contains("starface_version"))
                    {
                        // Version needs at least major.minor, such as "1.2.3"; a single number
                        // throws and ends the loop.
                        sys.Version = new Version(node.Replace("starface_version", "").Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                
            }

            return sys;
        }

        /// <summary>
        /// Converts the CPU information into class
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public UnixLoad getCPUInfo(string rsp)
        {
            // Splitting on single spaces with StringSplitOptions.None turns a double space into an
            // empty token, and parsing that throws. The averages already set keep their values and
            // the rest stay 0.
            UnixLoad ul = new UnixLoad();

            try
            {
                // The first three space-separated tokens are the 1, 5 and 15 minute load averages.
                // double.Parse uses the invariant culture's decimal separator.
                string[] loadAvg = rsp.Split(new string[] { " " }, StringSplitOptions.None);
                ul.Avg1Minute = double.Parse(loadAvg[0].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                ul.Avg5Minute = double.Parse(loadAvg[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                ul.Avg15Minute = double.Parse(loadAvg[2].Trim(), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {

            }

            return ul;
        }

        /// <summary>
        /// Rovide memory information by raw SIP string input and convert it to a class
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public UnixMemory getMemoryInfo(string rsp)
        {
            // Each line has its spaces collapsed, so "Key: value kB" splits into key, value and
            // unit. Token 1 is divided by 1024 and rounded to one decimal. Example: "MemTotal:
            // 2048000 kB" collapses to three tokens and gives MemTot 2000.0. A parse failure ends
            // the loop and leaves the remaining values at 0.
            UnixMemory mem = new UnixMemory();

            try
            {
                foreach (string node in rsp.Split(new string[] { "\n" }, StringSplitOptions.None))
                {
                    string nodeStripped = node;

                    while (nodeStripped.Contains("  "))
                    {
                        nodeStripped = nodeStripped.Replace("  ", " ");
                    }

                    if (nodeStripped.Contains("MemTotal:"))
                    {
                        string[] valMemTotal = nodeStripped.Split(new string[] { " " }, StringSplitOptions.None);
                        mem.MemTot = Math.Round(double.Parse((valMemTotal[1].Replace("kB", "").Trim())) / 1024, 1);
                    }

                    if (nodeStripped.Contains("MemFree:"))
                    {
                        string[] valMemFree = nodeStripped.Split(new string[] { " " }, StringSplitOptions.None);
                        mem.MemFree = Math.Round(double.Parse((valMemFree[1].Replace("kB", "").Trim())) / 1024, 1);
                    }

                    if (nodeStripped.Contains("Buffers:"))
                    {
                        string[] valMemBuffers = nodeStripped.Split(new string[] { " " }, StringSplitOptions.None);
                        mem.MemBuff = Math.Round(double.Parse((valMemBuffers[1].Replace("kB", "").Trim())) / 1024, 1);
                    }

                    // "Cached:" also matches the "SwapCached:" line, so lines containing "Swap"
                    // are excluded here and handled by the next check.
                    if (nodeStripped.Contains("Cached:") && !nodeStripped.Contains("Swap"))
                    {
                        string[] valMemCached = nodeStripped.Split(new string[] { " " }, StringSplitOptions.None);
                        mem.MemCache = Math.Round(double.Parse((valMemCached[1].Replace("kB", "").Trim())) / 1024, 1);
                    }

                    if (nodeStripped.Contains("SwapCached:"))
                    {
                        string[] valMemSwapCached = nodeStripped.Split(new string[] { " " }, StringSplitOptions.None);
                        mem.MemSwapCache = Math.Round(double.Parse((valMemSwapCached[1].Replace("kB", "").Trim())) / 1024, 1);
                    }
                }
            }
            catch (Exception ex)
            {

            }

            return mem;
        }

        /// <summary>
        /// Convert the raw SIP response for the processes into a class. This depends on whether the system is running SF 3.6 or is > SF 3.6
        /// </summary>
        /// <param name="rsp"></param>
        /// <param name="useLNXFormat"></param>
        /// <returns></returns>
        public List<UnixProcess> getProcesses(string rsp, bool useLNXFormat)
        {
            // Two line formats are handled. With useLNXFormat, token 1 is the user and token 7
            // onward is the command. Otherwise only lines starting with "(" are used, with the
            // user in parentheses and the command after them. A line that cannot be split this way
            // ends the loop and returns the processes found so far.
            List<UnixProcess> procs = new List<UnixProcess>();

            try
            {
                foreach (string node in rsp.Split(new string[] { "\n" }, StringSplitOptions.None))
                {
                    if (useLNXFormat)
                    {
                        // Only a line carrying all three header markers is skipped; blank or
                        // whitespace-only lines are skipped too.
                        if (!(node.Contains("[header]") && node.Contains("PID") && node.Contains("COMMAND")) && !string.IsNullOrEmpty(node.Trim()))
                        {
                            string[] procValues = node.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            string procUser = procValues[1].ToString().Trim();
                            // A line with fewer than eight tokens throws here and ends the loop.
                            string procName = procValues[7].ToString();

                            //if the String contains more than 8 values...add them to the one before
                            if (procValues.Length > 8)
                            {
                                //Start with index 8 as the first 8 have already been handled!
                                for (int i = 8; i < procValues.Length; i++)
                                {
                                    // Tokens past index 7 are rejoined with single spaces, so a
                                    // command whose arguments were split, such as "java" "-jar"
                                    // "x.jar", becomes "java -jar x.jar".
                                    procName += " " + procValues[i].ToString();
                                }
                            }

                            procName = procName.Trim();

                            UnixProcess proc = new UnixProcess();
                            proc.UserInfo = procUser;
                            proc.ProcessCLI = procName;
                            procs.Add(proc);
                        }
                    }
                    else
                    {
                        if (node.StartsWith("("))
                        {
                            // Uses the first "(" and the first ")". Example: "(root)/usr/bin/x"
                            // gives user "root" and command "/usr/bin/x". The command is not
                            // trimmed.
                            string procUser = node.Substring(node.IndexOf("(") + 1, node.IndexOf(")") - node.IndexOf("(") - 1);
                            string procName = node.Substring(node.IndexOf(")") + 1);
                            UnixProcess proc = new UnixProcess();
                            proc.UserInfo = procUser;
                            proc.ProcessCLI = procName;
                            procs.Add(proc);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }

            return procs;
        }



        /// <summary>
        /// Gets NasDisks from the raw SIP response.
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public List<NasDisk> getNasDisks(string rsp)
        {
            // Tabs are removed and spaces collapsed across the whole response before it is split
            // into lines. Header, command and prompt-like lines are then filtered out, and each
            // remaining line is read by token position. Each line has its own try/catch, so a line
            // that fails to parse is skipped and the loop continues.
            List<NasDisk> nasdisks = new List<NasDisk>();

            rsp = rsp.Replace("\t", "").Trim();

            //remove all double whitespaces, so we can seperate it properly
            while (rsp.Contains("  "))
            {
                rsp = rsp.Replace("  ", " ");
            }

            foreach (string disk in rsp.Split(new string[] { "\n" }, StringSplitOptions.None))
            {
                try
                {
                    //Filter for disks
                    if (!(disk.Contains("Filesystem")
                        || disk.Contains("df -h")
                        || (disk.Contains("[") && disk.Contains("@") && disk.Contains("]")
                        || string.IsNullOrEmpty(disk))))
                    {
                        // Tokens: 0 is stored as MountedOn, 2 is the size, 3 and 4 are used and
                        // available space kept as text, and 5 is the percentage. Example: "/dev/a
                        // x 2048 512 1536 25%" gives Size 2.0, UsedSpace "512", AvailSpace "1536"
                        // and PercentUsed 25.
                        string[] diskLines = disk.Split(new string[] { " " }, StringSplitOptions.None);

                        NasDisk diskTmp = new NasDisk();
                        diskTmp.MountedOn = diskLines[0].Trim('\r');
                        diskTmp.Size = Math.Round(double.Parse(diskLines[2].Trim()) / 1024, 1);
                        diskTmp.UsedSpace = splitDFUnit(diskLines[3]);
                        diskTmp.AvailSpace = splitDFUnit(diskLines[4]);
                        // splitDFUnit drops the "%" and trims, which also removes a "\r" left at
                        // the end of the line before double.Parse runs.
                        diskTmp.PercentUsed = double.Parse(splitDFUnit(diskLines[5]));


                        // tmpfs entries are dropped after parsing, so a tmpfs line that fails to
                        // parse is skipped through the catch instead.
                        if (diskTmp.MountedOn.Equals("tmpfs"))
                        {
                            continue;
                        }

                        nasdisks.Add(diskTmp);
                    }


                }
                catch  
                {

                }

            }

            return nasdisks;
        }


        /// <summary>
        /// Converts raw strings into useful ones (remove unnecessary %), used to convert the DiskSpace raw strings
        /// </summary>
        /// <param name="raw"></param>
        /// <returns></returns>
        private string splitDFUnit(string raw)
        {
            // Removes every "%" and trims surrounding whitespace, so "25%\r" becomes "25".
            if(raw.Contains("%"))
            {
                raw = raw.Replace("%", "");
            }

            return raw.Trim();
        }

        #endregion
    }



    /// <summary>
    /// Holds the three load averages that getCPUInfo fills; any value that was not parsed stays 0.
    /// </summary>
    public class UnixLoad
    {
        private double avg1Minute;
        private double avg5Minute;
        private double avg15Minute;

        public double Avg1Minute { get => avg1Minute; set => avg1Minute = value; }
        public double Avg5Minute { get => avg5Minute; set => avg5Minute = value; }
        public double Avg15Minute { get => avg15Minute; set => avg15Minute = value; }
    }

    /// <summary>
    /// Date stays MinValue when getProviders could not rebuild the date from the line.
    /// </summary>
    public class StarfaceSIPProvider
    {
        private string name = string.Empty;
        private string id = string.Empty;
        private string status = string.Empty;
        private DateTime date = DateTime.MinValue;

        public string Name { get => name; set => name = value; }
        public string Id { get => id; set => id = value; }
        public string Status { get => status; set => status = value; }
        public DateTime Date { get => date; set => date = value; }
    }

    /// <summary>
    /// Status stays empty when getPeers found a token count outside 6 to 10.
    /// </summary>
    public class StarfacePeer
    {
        private string name = string.Empty;
        private string address = string.Empty;
        private string status = string.Empty;

        /// <summary>
        /// Because sometimes peers don't provide a latency response
        /// </summary>
        private int latency = -1;

        public string Name { get => name; set => name = value; }
        public string Address { get => address; set => address = value; }
        public string Status { get => status; set => status = value; }
        public int Latency { get => latency; set => latency = value; }
    }

    /// <summary>
    /// DateState holds a ResultState name as text, or stays empty when a new-format line had no
    /// readable timestamp.
    /// </summary>
    public class StarfaceBackup
    {
        private string targetName = string.Empty;
        private DateTime date = DateTime.MinValue;
        private string status = string.Empty;
        private string dateState = string.Empty;

        public string TargetName { get => targetName; set => targetName = value; }
        public DateTime Date { get => date; set => date = value; }
        public string Status { get => status; set => status = value; }
        public string DateState { get => dateState; set => dateState = value; }
    }

    /// <summary>
    /// Both counts stay 0 when no "total_accounts" line was found or parsing failed before they
    /// were set.
    /// </summary>
    public class StarfaceAccount
    {
        private int used;
        private int total;
        public int Used { get => used; set => used = value; }
        public int Total { get => total; set => total = value; }
    }

    /// <summary>
    /// Current -1 means no value was parsed. Warning and Critical keep 5 and 10 unless getFaxQueue
    /// received a four-token response.
    /// </summary>
    public class StarfaceFaxQueue
    {
        private int current = -1;
        private int warning = 5;
        private int critical = 10;

        public int Current { get => current; set => current = value; }
        public int Warning { get => warning; set => warning = value; }
        public int Critical { get => critical; set => critical = value; }
    }

    /// <summary>
    /// Version stays null until a "starface_version" line parses, so readers must allow for null.
    /// </summary>
    public class StarfaceBasic
    {
        private string passwordCheck = string.Empty;
        private string attack_detection = string.Empty;
        private int blacklistedHosts;
        private bool autoprovisioning;
        private int knownPhones;
        private int onlinePhones;
        private Version version;

        public string PasswordCheck { get => passwordCheck; set => passwordCheck = value; }
        public string Attack_detection { get => attack_detection; set => attack_detection = value; }
        public int BlacklistedHosts { get => blacklistedHosts; set => blacklistedHosts = value; }
        public bool Autoprovisioning { get => autoprovisioning; set => autoprovisioning = value; }
        public int KnownPhones { get => knownPhones; set => knownPhones = value; }
        public int OnlinePhones { get => onlinePhones; set => onlinePhones = value; }
        public Version Version { get => version; set => version = value; }
    }

    /// <summary>
    /// UserInfo and ProcessCLI are filled from each process line by getProcesses.
    /// </summary>
    public class UnixProcess
    {
        private string userInfo = string.Empty;
        private string processCLI = string.Empty;

        public string ProcessCLI { get => processCLI; set => processCLI = value; }
        public string UserInfo { get => userInfo; set => userInfo = value; }
    }

    /// <summary>
    /// Values are stored as filled by getMemoryInfo: the kB figure divided by 1024 and rounded to
    /// one decimal.
    /// </summary>
    public class UnixMemory
    {
        private double memFree;
        private double memTot;
        private double memBuff;
        private double memCache;
        private double memSwapCache;
        public double MemFree { get => memFree; set => memFree = value; }
        public double MemTot { get => memTot; set => memTot = value; }
        public double MemBuff { get => memBuff; set => memBuff = value; }
        public double MemCache { get => memCache; set => memCache = value; }
        public double MemSwapCache { get => memSwapCache; set => memSwapCache = value; }

        /// <summary>
        /// This is not like Task Managers usage percentage
        /// </summary>
        public double Usage
        {
            get
            {
                // Cache, buffers, free memory and swap cache are all counted as available, and
                // their share is subtracted from 100. Example: MemTot 2000 with free 500, cache
                // 300, buffers 100 and swap cache 100 gives 1000 available and 50.0. With MemTot
                // 0, double division yields NaN or infinity rather than an exception.
                double curMemCache = (double) memCache;
                double curMemBuff = (double)memBuff;
                double curMemSwapCache = (double)memSwapCache;
                double curMemFree = (double)memFree;

                double memUsedCalc = (curMemCache + curMemBuff + curMemFree + curMemSwapCache);

                return Math.Round(100 - (memUsedCalc / memTot * 100), 1);
            }
        }

        /// <summary>
        /// This could be calculated like the memory usage percentage in the Task Manager, just in case we provide it here
        /// </summary>
        public double UsageDirect
        {
            get
            {
                // Only free memory counts as available; the same example gives 100 - 25 = 75.0.
                double curMemFree = (double)memFree;

                return Math.Round(100 - (curMemFree / memTot * 100), 1);
            }
        }
    }

    /// <summary>
    /// Size is the df size token divided by 1024 and rounded, while used and available space keep
    /// the df text without "%".
    /// </summary>
    public class NasDisk
    {
        private string mountedOn = string.Empty;
        private string availSpace = "";
        private double size;
        private string usedSpace = "";
        private double percentUsed;

        public string MountedOn { get => mountedOn; set => mountedOn = value; }
        public string AvailSpace { get => availSpace; set => availSpace = value; }
        public double Size { get => size; set => size = value; }
        public string UsedSpace { get => usedSpace; set => usedSpace = value; }
        public double PercentUsed { get => percentUsed; set => percentUsed = value; }
    }

    /// <summary>
    /// Name and enabled flag taken from one "name:flag" line of the module response.
    /// </summary>
    public class StarfaceInternalModule
    {
        public bool Enabled { get; set; }
        public string Name { get; set; } = string.Empty;
    }

}
