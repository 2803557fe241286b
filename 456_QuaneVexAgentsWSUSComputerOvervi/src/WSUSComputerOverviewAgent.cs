/*
 * Reads the WSUS check's thresholds and client lists from the agent's parameters and hands them to
 * a shared WSUSCompFuncs instance, which builds the check result. The OS version string picks the
 * overload: on Windows Server 2012 and 2012 R2 the container link and agent Guid are passed as
 * well. The remote entry point first acknowledges the message, then copies the WSUS computers it
 * collects, as key/value pairs, into a reply that is marked finished. In both entry points an
 * exception becomes an UNKOWN state or a reply error instead of escaping.
 */
using log4net;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuaneVex.Agents.WSUSComputerOverviewAgent
{
    [QuaneVex.DataTypes.Agents.Agent("WSUSComputerOverviewAgent", "DFC0313C-3C25-4BC3-8888-F86B1363CF9F", true, Author = "Alex Example", Version = "1.0", CreateDate = "22.03.2016", Category = "Operating System")]
    public class WSUSComputerOverviewAgent : GenericAgent
    {
        /// <summary>
        /// The log4.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WSUSComputerOverviewAgent));

        /// <summary>
        /// One instance serves both execute and getRemoteData for the life of the agent.
        /// </summary>
        WSUSCompFuncs funcs = new WSUSCompFuncs();



        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // This object is passed into getWSUSComputerOverview and replaced by what it returns;
            // if anything throws first, this one is marked UNKOWN instead.
            Result result = new Result("main", 100, this.Guid);
            try
            {
                #region Parameter deklaration
                // The default applies only when the parameter is empty; a non-empty value that
                // fails to parse leaves 0, because TryParse zeroes its out argument on failure.
                int maxWsusFreshPercent = 98;

                if (!isParameterEmpty("minPercentRatio"))
                    int.TryParse(this.Parameter["minPercentRatio"], out maxWsusFreshPercent);

                // Passed to the helper in the server-limit position, fed from
                // "maxDaysWithoutLastReportSrv".
                double maxDaysWithoutLastReportShort = 2;

                if (!isParameterEmpty("maxDaysWithoutLastReportSrv"))
                {
                    string text = this.Parameter["maxDaysWithoutLastReportSrv"];
                    // A comma is turned into a dot before parsing with the invariant culture, so
                    // "1.5" and "1,5" both parse as 1.5 whatever the current culture.
                    if (text.Contains(","))
                        text = text.Replace(",", ".");
                    Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutLastReportShort);
                }

                double maxDaysWithoutLastReportUp = 4;

                // Same comma-to-dot handling as the server limit, so "4,5" is read as 4.5 days.
                if (!isParameterEmpty("maxDaysWithoutLastReportCl"))
                {
                    string text = this.Parameter["maxDaysWithoutLastReportCl"];
                    if (text.Contains(","))
                        text = text.Replace(",", ".");
                    Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutLastReportUp);
                }

                // An unparseable value here likewise becomes 0 rather than 25.
                int maxWsusFailedClients = 25;

                if (!isParameterEmpty("maxPercentFailedClients"))
                    int.TryParse(this.Parameter["maxPercentFailedClients"], out maxWsusFailedClients);

                /* special users */
                double maxDaysWithoutLastReportSpecial = 30;
                // Any exception while reading this parameter is swallowed, so the default of 30
                // days stays.
                try
                {
                    if (!isParameterEmpty("maxDaysWithoutLastReportSpecial"))
                    {
                        string text = this.Parameter["maxDaysWithoutLastReportSpecial"];
                        if (text.Contains(","))
                            text = text.Replace(",", ".");
                        Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutLastReportSpecial);
                    }
                }
                catch (Exception)
                {
                    //empty - we keep old versions of check compatible
                }

                int maxWsusUnkown = 200;

                if (!isParameterEmpty("maxUnknown"))
                {
                    int.TryParse(this.Parameter["maxUnknown"], out maxWsusUnkown);
                }

                // Passed on as one raw string; this class does not split or check it.
                string ignoredClients = string.Empty;
                if (!isParameterEmpty("ignoredClients"))
                {
                    ignoredClients = Parameter["ignoredClients"];
                }
                string specialClients = string.Empty;
                // As with the special day limit, an exception here leaves specialClients empty.
                try
                {
                    if (!isParameterEmpty("specialClients"))
                    {
                        specialClients = Parameter["specialClients"];
                    }
                }
                catch (Exception)
                {
                    //empty - we keep old versions of check compatible
                }
                #endregion


                OSInformation os = new OSInformation();
                
                // The comparison is exact, so any other version string, newer servers included,
                // takes the else branch.
                if(os.getOSVersionString(false) == "Windows Server 2012 R2" || os.getOSVersionString(false) == "Windows Server 2012")
                {
                    result = funcs.getWSUSComputerOverview(maxWsusFreshPercent, maxDaysWithoutLastReportShort, maxDaysWithoutLastReportUp, maxWsusFailedClients, maxDaysWithoutLastReportSpecial,
                       maxWsusUnkown, ignoredClients, specialClients, this.ContainerLink, this.Guid,
                       result);
                }
                else
                {
                    result = funcs.getWSUSComputerOverview(maxWsusFreshPercent, maxDaysWithoutLastReportShort, maxDaysWithoutLastReportUp, maxWsusFailedClients, maxDaysWithoutLastReportSpecial,
                       maxWsusUnkown, ignoredClients, specialClients,
                       result);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged only at Debug level; the result carries just a generic
                // message.
                log4.Debug("WSUS Computer execute", ex);
                result.State = ResultState.UNKOWN;
                result.Message = "An unknown init error occured during the initialisation of our WSUS Computer Overview check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.UNKOWN));
            }
            // Added after both paths, so the summary mirrors the final state, including UNKOWN
            // from the catch.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }



        public override QuaneVex.DataTypes.Agents.RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData r = new RemoteData(90000);
            try
            {
                // The message is acknowledged before any WSUS query, so the sender sees it
                // accepted even if collection later fails.
                this.ContainerLink.ackMessageProcessing(messageId, this.Guid, r);
                OSInformation os = new OSInformation();
                Dictionary<string, string> result = new Dictionary<string, string>();

                // Same exact version test as execute, choosing the overload that also receives the
                // Guid and container link.
                if (os.getOSVersionString(false) == "Windows Server 2012 R2" || os.getOSVersionString(false) == "Windows Server 2012")
                {
                    result = funcs.getWSUSComputers(this.Guid, this.ContainerLink);
                }
                else
                {
                    result = funcs.getWSUSComputers();
                }


                // An empty dictionary is reported as an error rather than sent as an empty reply.
                if (result.Count == 0)
                    r.setError("No computers found!");
                else
                {
                    foreach (KeyValuePair<string, string> entry in result)
                        r.addValue(entry.Key, entry.Value);
                }
            }
            catch (Exception ex)
            {
                // Only the exception's message is kept; finished below is still reached.
                r.setError(ex.Message);
            }
            // Called on both the success and error paths so the reply is always closed before it
            // is returned.
            r.finished();
            return r;
        }
    }
}
