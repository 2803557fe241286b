/*
 * Runs an Exchange health check as a monitoring agent. It reads its settings from the string
 * parameter map, each with its own default, and hands them to ExchangeHealthFuncs, which produces
 * the Result. A "summary" value mirroring the final state is then added to that Result. The same
 * helper instance also serves a "certificates" remote data request, copying each returned pair
 * into the reply. A single configuration is offered only when the local host name is found among
 * the domain's Exchange servers.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using QuaneVex.Utilities;
using log4net;

using System.Linq;
using System.Xml.Serialization;
using System.Diagnostics;

using Microsoft.Win32;
using System.Runtime;
using QuaneVex.Agent.Common.DetectFunctions;

using System.ServiceProcess;

using System.Management;

using QuaneVex.Agents.ExchangeHealthAgent;

namespace QuaneVex.Agents.ExchangeHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent("ExchangeHealthAgent", "A16ADF70-6D42-408f-A103-5F5654C7E807", false,
        Author = "Jordan Sample",
        Version = "1.0.0.404",
        CreateDate = "04.06.2010",
        Category = "Email"
    )]
    public class ExchangeHealthAgent : GenericAgent
    {

        /// <summary>
        /// One helper shared by execute and getRemoteData; each call receives this agent's Guid and
        /// ContainerLink.
        /// </summary>
        private readonly ExchangeHealthFuncs funcs = new ExchangeHealthFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(ExchangeHealthAgent));

        public ExchangeHealthAgent()
            : base() { }

        public override Result execute()
        {
            // Placeholder result that is passed into the check and replaced by its return value;
            // if parameter reading or the check throws, this object is kept and marked failed
            // instead.
            Result result = new Result("main", 101, this.Guid);
            result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Nothing);

            try
            {
                bool ignorePublicFolder = false;
                // bool.TryParse sets the out variable to false when the text does not parse, so an
                // unparsable value switches a flag off rather than keeping its default; for
                // example "yes" for ignoreValidationError yields false, not true.
                if (!this.isParameterEmpty("ignorePublicFolder")) { bool.TryParse(this.Parameter["ignorePublicFolder"], out ignorePublicFolder); }

                // ignoreValidationError, ignoreSBSMigrationFault and enableExchangeDBCheck default
                // to true, while the other flags default to false.
                bool ignoreValidationError = true;
                if (!this.isParameterEmpty("ignoreValidationError")) { bool.TryParse(this.Parameter["ignoreValidationError"], out ignoreValidationError); }

                bool ignoreSBSMigrationFault = true;
                if (!this.isParameterEmpty("ignoreSBSMigrationFault")) { bool.TryParse(this.Parameter["ignoreSBSMigrationFault"], out ignoreSBSMigrationFault); }

                bool enableExchangeDBCheck = true;
                if (!this.isParameterEmpty("enableExchangeDBCheck")) { bool.TryParse(this.Parameter["enableExchangeDBCheck"], out enableExchangeDBCheck); }

                bool enableBackpressureCheck = false;
                if (!this.isParameterEmpty("enableBackpressureCheck")) { bool.TryParse(this.Parameter["enableBackpressureCheck"], out enableBackpressureCheck); }

                //Ignore ReplicationState and ContentIndexState for all DBs
                bool ignoreReplication = false;
                // The surrounding try also swallows any exception from the parameter lookup
                // itself, leaving the default in place.
                try
                {
                    if (!this.isParameterEmpty("ignoreReplication")) { bool.TryParse(this.Parameter["ignoreReplication"], out ignoreReplication); }
                }
                catch (Exception) { }

                bool ignoreContentIndex = false;
                try
                {
                    if (!this.isParameterEmpty("ignoreContentIndex")) { bool.TryParse(this.Parameter["ignoreContentIndex"], out ignoreContentIndex); }
                }
                catch (Exception) { }

                bool ignoreServiceCmpState = false;
                try
                {
                    if (!this.isParameterEmpty("ignoreServiceCmpState")) { bool.TryParse(this.Parameter["ignoreServiceCmpState"], out ignoreServiceCmpState); }
                }
                catch (Exception) { }

                bool externalIPnotReachableInternally = false;
                try
                {
                    if (!this.isParameterEmpty("externalIPnotReachableInternally")) { bool.TryParse(this.Parameter["externalIPnotReachableInternally"], out externalIPnotReachableInternally); }
                }
                catch (Exception) { }

                //Whether it is a virtual Exchange Server (Standard: physical)
                bool isVirtual = false;
                try
                {
                    // Unlike the TryParse calls above, bool.Parse throws on unparsable text, and
                    // the catch keeps the default, so "yes" leaves isVirtual at false.
                    if (!this.isParameterEmpty("isVirtual")) { isVirtual = bool.Parse(this.Parameter["isVirtual"]); }
                }
                catch (Exception) { }

                //Whether it is localExchange or remoteExchange
                bool isLocalExchange = true;
                try
                {
                    // An unparsable value keeps the default of true, which treats the server as
                    // local.
                    if (!this.isParameterEmpty("isLocalExchange")) { isLocalExchange = bool.Parse(this.Parameter["isLocalExchange"]); }
                }
                catch (Exception) { }

                String username = String.Empty;
                String password = String.Empty;
                String domain = String.Empty;

                if (!this.isParameterEmpty("password")) { password = this.Parameter["password"]; }
                if (!this.isParameterEmpty("username")) { username = this.Parameter["username"]; }
                if (!this.isParameterEmpty("domain")) { domain = this.Parameter["domain"]; }

                String server = String.Empty;
                try
                {
                    if (!this.isParameterEmpty("server")) { server = this.Parameter["server"]; }
                }
                catch (Exception) { }

                // Kerberos is the default unless authMethod is supplied; getRemoteData applies the
                // same default.
                String authMethod = "Kerberos";
                try
                {
                    if (!this.isParameterEmpty("authMethod")) { authMethod = this.Parameter["authMethod"]; }
                }
                catch (Exception) { }

                String monitoredCertificates = String.Empty;
                if (!this.isParameterEmpty("monitoredCertificates")) { monitoredCertificates = this.Parameter["monitoredCertificates"]; }

                int certificateMinDays = 7;
                if (!this.isParameterEmpty("certificateMinDays"))
                {
                    // Non-numeric or overflowing text leaves the threshold at 7 days.
                    try { certificateMinDays = int.Parse(this.Parameter["certificateMinDays"]); }
                    catch { }
                }

                //-----------------------ignoredExtendedChecks
                String ignoredExtendedChecks = string.Empty;

                try
                {
                    if (!this.isParameterEmpty("ignoredExtendedChecks"))
                    {
                        ignoredExtendedChecks = this.Parameter["ignoredExtendedChecks"];
                    }
                }
                catch (Exception) { }
                //-----------------------

                bool alertMissingTestUser = false;
                try
                {
                    // As with isVirtual, bad text keeps the default of false instead of throwing
                    // out of execute.
                    if (!this.isParameterEmpty("alertMissingTestUser")) { alertMissingTestUser = bool.Parse(this.Parameter["alertMissingTestUser"]); }
                }
                catch (Exception) { }

                // The arguments are positional and most are bool, so their order must match
                // getExchangeHealthV2's parameter list exactly; a swapped pair would still
                // compile.
                result = funcs.getExchangeHealthV2(ignorePublicFolder, ignoreValidationError,
                    ignoreSBSMigrationFault, enableExchangeDBCheck, enableBackpressureCheck,
                    ignoreReplication, ignoreContentIndex, ignoreServiceCmpState,
                    externalIPnotReachableInternally,
                    ignoredExtendedChecks, monitoredCertificates, certificateMinDays, alertMissingTestUser,
                    isLocalExchange, isVirtual,
                    this.Interval, this.Guid, username, password, domain, server, authMethod,
                    this.ContainerLink, result);
            }
            catch (Exception e)
            {
                log4.Error("Exchange Health Agent execute", e);
                // Any exception from reading parameters or from the check ends here, marking the
                // result Failed and adding an "unknownInitErr" value.
                result.State = ResultState.Failed;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
                result.Message = "Exchange Health, init check failed";
            }

            // Added on both the success and the failure path, so "summary" always carries the
            // final state, either the check's own state or Failed.
            ResultValue stateValue = new ResultValue(result.State);
            result.addValue("summary", stateValue);

            // The whole result is serialised to JSON on every run, even when debug logging is off,
            // because the string is built before the call.
            log4.Debug("JSON Exchange Health: " + result.toJson());

            return result;
        }

        public override RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData r = new RemoteData(600000);

            // Only the "certificates" request is handled; any other information value returns an
            // empty reply that is still marked finished.
            if (information == "certificates")
            {
                try
                {
                    // The message is acknowledged before credentials are read and the lookup runs,
                    // so the acknowledgement is sent even when the lookup later fails.
                    this.ContainerLink.ackMessageProcessing(messageId, this.Guid, r);

                    String password = string.Empty;

                    if (!this.isParameterEmpty("password"))
                        password = this.Parameter["password"];

                    String username = string.Empty;
                    if (!this.isParameterEmpty("username"))
                        username = this.Parameter["username"];

                    String domain = string.Empty;
                    if (!this.isParameterEmpty("domain"))
                        domain = this.Parameter["domain"];

                    String server = string.Empty;
                    if (!this.isParameterEmpty("server"))
                        server = this.Parameter["server"];

                    // Credentials and defaults mirror those in execute, so the certificate lookup
                    // authenticates the same way as the health check.
                    String authMethod = "Kerberos";
                    if (!this.isParameterEmpty("authMethod"))
                        authMethod = this.Parameter["authMethod"];

                    Dictionary<string, string> certificates = funcs.getCertificates(this.Guid, username, password, domain, server, authMethod, this.ContainerLink);

                    // A null return is the failure signal; an empty dictionary produces a reply
                    // with no values and no error.
                    if (certificates == null)
                    {
                        r.setError("Failed to acquire list of certificates");
                    }
                    else
                    {
                        foreach (var cert in certificates)
                        {
                            r.addValue(cert.Key, cert.Value);
                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Exchange Certificates getRemoteData", e);
                    // The exception message becomes the reply's error text, and the full exception
                    // is written to the log above.
                    r.setError(e.Message.ToString());
                }
            }

            // finished is reached on every path, including errors and unhandled information
            // values.
            r.finished();
            return r;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            var configurations = new List<AgentConfiguration>();

            try
            {
                string hostname = System.Net.Dns.GetHostName();
                // The host name is upper-cased before the lookup, so the local host "mail01" is
                // searched for as "MAIL01".
                if (DetectFunctions.getExchangeServersInDomain().Contains(hostname.ToUpper())) //Only add configuration if one of the exchange servers in the domain is the local host
                {
                    // Only one configuration is ever added, named "Exchange Health".
                    AgentConfiguration exchangeHealthConfiguration = new AgentConfiguration(AgentType, "Exchange Health", 30);
                    configurations.Add(exchangeHealthConfiguration);
                }
            }
            catch (Exception ex)
            {
                // If server detection throws, the failure is logged and an empty list is returned,
                // so no configuration is offered.
                log4.Error("ExchangeHealth isInstallable" + ex);
            }

            return configurations;
        }

    }
}
