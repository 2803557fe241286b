/*
 * Runs a scheduled mail round-trip check. It validates the parameters for the chosen protocol and
 * skips runs that come too soon after the last one. It then gathers the connection options from
 * Parameter and hands them to MailRoundTripFuncs.getMailRoundTripInfo, which produces the Result.
 * The last run time is stored in the agent DB under "LastRun" + Guid and read back on the next
 * execute. It is written after every run that passes validation and the interval check.
 * getConfigurations offers a preset Exchange profile only when the local host appears among the
 * domain's Exchange servers.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace QuaneVex.Agents.MailroundTripAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("MailRoundTripAgent", "8B04CA89-FD48-4a0b-A09C-577036108E2F", true, Author = "Jordan Miller", Version = "1.0", CreateDate = "22.01.2010", Category = "Network")]
    public class MailRoundTripAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MailRoundTripAgent));

        /// <summary>
        /// Last successfully measured clock difference, reused when a measurement fails. It stays
        /// TimeSpan.MinValue until the first success, and that value is what gets passed on if the
        /// first measurement fails.
        /// </summary>
        private TimeSpan lastTimeDiff = TimeSpan.MinValue;

        private MailRoundTripFuncs funcs = new MailRoundTripFuncs();

        /// <summary>
        /// Id of the preset profile that getConfigurations offers.
        /// </summary>
        private const string EX_MAIL_ROUND_TRIP = "99243CDE-A8FD-4eb7-884F-2BE51BCC5BF5";
        private const string EX_ONLINE_MAIL_TRIP = "3CA053FB-2EDD-4828-A3DF-494C84C5BF6A";

        /// <summary>
        /// Only ever set from the stored LastRun value, so it stays MinValue until one has been
        /// saved.
        /// </summary>
        private DateTime lastCheck = DateTime.MinValue;
        
        #region "Agent functions"

        /// <summary>
        /// Runs the mail round-trip check.
        /// </summary>
        /// <returns><c>Result</c> object with observer ID 100.</returns>
        public override Result execute()
        {

            Result res = new Result("main", 100, Guid);

            //make sure that all Parameters are there.
            if (isParameterEmpty("protocol"))
            {
                if (!allArgs())
                {
                    res.State = ResultState.NOTAPPLICABLE;
                    return res;
                }
            }
            else
            {
                string protocol = Parameter["protocol"];
                // A legacy setup with protocol "exchange" and exchangeOnline=true is validated by
                // allArgsExchange, which requires loginName. normalizeProtocol later turns that
                // protocol into "exchangeOnline".
                if (protocol == "exchange")
                {
                    if (!allArgsExchange())
                    {
                        res.State = ResultState.NOTAPPLICABLE;
                        return res;
                    }
                }
                else if (protocol == "exchangeOnline")
                {
                    log4.Debug("in exchangeonline");
                    if (!allArgsExchangeOnline())
                    {
                        log4.Debug("param missing!");
                        res.State = ResultState.NOTAPPLICABLE;
                        return res;
                    }
                }
                else
                {
                    if (!allArgs())
                    {
                        res.State = ResultState.NOTAPPLICABLE;
                        return res;
                    }
                }
            }

            try
            {
                string lastRun = readDbColumn("LastRun" + Guid);

                log4.Debug("Saved date: " + lastRun);
                if (!string.IsNullOrEmpty(lastRun))
                {
                    // DateTime.Parse uses the current culture, matching DateTime.Now.ToString()
                    // when the value is saved below. A parse failure lands in the catch, and the
                    // check then runs anyway.
                    lastCheck = DateTime.Parse(lastRun);
                }

                //Skip check if less then 50% of the restart interval is gone.
                if (lastCheck != DateTime.MinValue)
                {
                    // Example: with Interval 60 and a last run 20 minutes ago, 20 / 60 * 100 ≈ 33
                    // and the run is skipped; after 30 minutes the value is 50 and the run
                    // proceeds. If Interval is 0, the division gives Infinity or NaN, neither is
                    // below 50, and the check runs.
                    double mins = (DateTime.Now - lastCheck).TotalMinutes;
                    double Percentage = Math.Round(mins, 0) / Interval * 100;

                    log4.Debug("Percentage: " + Percentage + " , minutes Ago: " + mins);

                    if (Percentage < 50)
                    {
                        log4.Debug("Skipped Mailroundtrip because restart interval is to short, last check was " + mins + "minutes ago");
                        res.State = ResultState.NOTAPPLICABLE;
                        return res;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading or parsing the stored date is only logged, and the
                // check continues.
                log4.Debug("New Mechanis save date failed", ex);
            }

            try
            {
                string senderEmail = Parameter["senderEmail"];

                string loginName = string.Empty;
                string loginPass = Parameter["loginPass"];
                // The normalized protocol is what gets passed on, so it can differ from the value
                // validated above.
                string protocol = normalizeProtocol(Parameter["protocol"]);

                if (!isParameterEmpty("loginName"))
                {
                    loginName = Parameter["loginName"];
                }

                string smtpServer = string.Empty;
                string receiveServer = string.Empty;
                string ewsUrl = string.Empty;
                string appID = string.Empty;
                string tenantID = string.Empty;
                // Defaults to 25 when no port is given. A non-numeric port makes Int32.Parse throw
                // into the outer catch, which marks the result as unknownInitErr.
                int port = 25;

                if (!isParameterEmpty("smtpServer"))
                {
                    smtpServer = Parameter["smtpServer"];
                }

                if (!isParameterEmpty("receiveServer"))
                {
                    receiveServer = Parameter["receiveServer"];
                }

                bool sslEnabled = false;
                if (!isParameterEmpty("sslEnabled"))
                {
                    // Boolean.Parse accepts "true" or "false" in any case. Other text throws into
                    // the outer catch, whereas the two disable flags below silently keep their
                    // defaults.
                    sslEnabled = Boolean.Parse(Parameter["sslEnabled"]);
                }

                bool deleteSpam = false;
                if (!isParameterEmpty("deleteSpam"))
                {
                    deleteSpam = Boolean.Parse(Parameter["deleteSpam"]);
                }

                string usedExchange = string.Empty;
                string ewsURL = string.Empty;

                if (!isParameterEmpty("usedExchange"))
                {
                    usedExchange = Parameter["usedExchange"];
                }
                
                if (!isParameterEmpty("ewsURL"))
                {
                    //additional optional information which could be submitted 
                    ewsURL = Parameter["ewsURL"];
                }

                if (!isParameterEmpty("appID"))
                {
                    appID = Parameter["appID"];
                }

                if (!isParameterEmpty("tenantID"))
                {
                    tenantID = Parameter["tenantID"];
                }

                if (!isParameterEmpty("port"))
                {
                    port = Int32.Parse(Parameter["port"]);
                }

                //check if we need to check the hops
                bool enableHopCheck = true;

                try
                {
                    // An unparsable value leaves the hop check enabled.
                    if (!isParameterEmpty("disableHopCheck"))
                    {
                        // The value is inverted, so "true" disables the hop check.
                        enableHopCheck = !Boolean.Parse(Parameter["disableHopCheck"]);
                    }
                }
                catch (Exception)
                {

                }

                //Check if the CertificateValidation should be Disabled due to weird Exchange
                bool disableCertValidation = false;
                try
                {
                    if (!isParameterEmpty("disableCertValidation"))
                    {
                        disableCertValidation = Boolean.Parse(Parameter["disableCertValidation"]);
                    }
                }
                catch (Exception)
                {

                }

                TimeSpan timeDiff = new TimeSpan(0);

                try
                {
                    // On success the measured value is remembered; on failure the value from the
                    // last successful run is used instead.
                    timeDiff = getServerTimeDifference();
                    lastTimeDiff = timeDiff;
                }
                catch (Exception ex)
                {
                    log4.Error("Roundtrip, getServerTimeDifference, fail", ex);
                    timeDiff = lastTimeDiff;
                }

                // The returned Result replaces res, and its State feeds the summary added below.
                res = funcs.getMailRoundTripInfo(senderEmail, loginName, loginPass, smtpServer, string.Empty,
                    string.Empty, receiveServer, protocol, sslEnabled,
                    deleteSpam, usedExchange, ewsURL, appID, tenantID,
                    enableHopCheck, disableCertValidation, ContainerLink, true, timeDiff, Guid, Interval, port, res);

            }
            catch (Exception ex)
            {
                // Reached when parameter parsing fails or getMailRoundTripInfo throws; the result
                // becomes ERROR with the unknownInitErr value.
                log4.Error("MailRoundtrip, in execute", ex);
                res.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                res.State = ResultState.ERROR;
                res.Message = "An unknown error occured during the initialisation of our Mail round-trip check!";
            }

            try
            {
                // Saved after both successful and failed checks, so the next run's interval test
                // counts from this attempt. A failed save is ignored, and the next run then reads
                // the older value.
                saveInDB("LastRun" + Guid, DateTime.Now.ToString());
            }
            catch (Exception)
            {
            }

            // Added on every path that gets this far, but not on the early NOTAPPLICABLE returns
            // above.
            res.addValue("summary", new ResultValue(res.State));
            return res;
        }
             

        /// <summary>
        /// Gets the List of Configurations saved in the agent.
        /// </summary>
        /// <returns>A <c>List</c> of <c>AgentConfiguration</c> with the settings for each profile.</returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> list = new List<AgentConfiguration>();

            try
            {
                //get the local pc name
                string computerName = Dns.GetHostName();

                // The host name is upper-cased before the lookup, so a match depends on the
                // returned list holding upper-case names.
                if (DetectFunctions.getExchangeServersInDomain().Contains(computerName.ToUpper()))
                {
                    AgentConfiguration cfg = new AgentConfiguration(EX_MAIL_ROUND_TRIP, "MailRoundTrip for Exchange Server", 5);
                    cfg.addSetting("deleteSpam", false.ToString());
                    cfg.addSetting("sslEnabled", false.ToString());
                    // The server names stay empty, since allArgsExchange does not require them.
                    cfg.addSetting("smtpServer", "");
                    cfg.addSetting("receiveServer", "");

                    cfg.addSetting("protocol", "exchange");
                    list.Add(cfg);
                }
            }
            catch (Exception ex)
            {
                // Any detection failure just results in an empty configuration list.
                log4.Error("MailRoundtrip isInstallable" + ex);
            }

            return list;
        }

        /// <summary>
        /// Checks if all needed information is submitted.
        /// </summary>
        /// <returns>Boolean indicating if all needed arguments are there or not.</returns>
        private bool allArgs()
        {
            // The generic mail path needs all seven parameters, including both server names and
            // sslEnabled.
            return !(   isParameterEmpty("smtpServer")      ||
                        isParameterEmpty("senderEmail")     ||
                        isParameterEmpty("loginName")       ||
                        isParameterEmpty("loginPass")       ||
                        isParameterEmpty("protocol")        ||
                        isParameterEmpty("sslEnabled")      ||
                        isParameterEmpty("receiveServer")
                        );
        }

        private bool allArgsExchange()
        {
            return !(isParameterEmpty("senderEmail") ||
                        isParameterEmpty("loginName") ||
                        isParameterEmpty("loginPass") ||
                        isParameterEmpty("protocol")
                         );
        }

        private bool allArgsExchangeOnline()
        {
            // loginName is not required here, unlike the other two checks.
            return !(isParameterEmpty("senderEmail") ||
                        isParameterEmpty("loginPass") ||
                        isParameterEmpty("protocol") ||
                        isParameterEmpty("appID") ||
                        isParameterEmpty("tenantID")
                         );
        }

        private string normalizeProtocol(string protocol)
        {
            // Example: protocol "Exchange" with exchangeOnline "true" returns "exchangeOnline".
            // With exchangeOnline "yes", TryParse fails and "Exchange" is returned unchanged. Null
            // or empty gives an empty string.
            if (string.IsNullOrEmpty(protocol))
                return string.Empty;

            if (protocol.Equals("exchange", StringComparison.OrdinalIgnoreCase) && isLegacyExchangeOnlineConfiguration())
                return "exchangeOnline";

            return protocol;
        }

        private bool isLegacyExchangeOnlineConfiguration()
        {
            if (isParameterEmpty("exchangeOnline"))
                return false;

            bool enabled;
            // True only when the parameter parses as a boolean and that boolean is true.
            return bool.TryParse(Parameter["exchangeOnline"], out enabled) && enabled;
        }

        #endregion "Agent functions"

        #region "Not Implemented"

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <param name="information"></param>
        /// <returns></returns>
        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

    }
}
