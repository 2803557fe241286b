/*
 * Checks Active Directory health as a monitoring agent. execute reads optional skip flags and
 * credentials from Parameter, then hands them, with a sensor store, to
 * ActiveDirectoryFuncs.getActiveDirectoryHealth. It returns the resulting Result with a summary
 * value appended. getConfigurations offers one health configuration only when the machine is
 * detected as a domain controller. The funcs instance is kept across calls, so every run rewrites
 * its credential fields.
 */
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using System;
using System.Management;
using QuaneVex.Agent;
using System.Collections.Generic;

namespace QuaneVex.Agents.ActiveDirectoryCheckAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("ActiveDirectoryCheckAgent",
    "3EF61D02-E0B7-43b1-A45C-069F72F6A3E2",
    true,
    Author = "Alex Example",
    Version = "1.0",
    CreateDate = "01.06.2011", Category = "Operating System"),]
    public class ActiveDirectoryCheckAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ActiveDirectoryCheckAgent));

        /// <summary>
        /// Reused by every execute call on this agent, so any credentials set here persist until
        /// the next run overwrites them.
        /// </summary>
        private ActiveDirectoryFuncs funcs = new ActiveDirectoryFuncs();

        public override Result execute()
        {
            Boolean checkserviceContinuousFailures = false;
            Boolean checkreplications = false;

            // Starting result that getActiveDirectoryHealth receives and returns, and that the
            // catch block edits if that call throws.
            Result _result = new Result("main", 100, Guid);


            // Sensor store keyed by this agent's runtime type name and Guid, passed through to the
            // health check.
            SensorDB dbSensor = new SensorDB(base.GetType().Name, Guid);

            try
            {
                #region Handle Parameter
                Boolean useImpersonation = false;
                Boolean skipKerberosCheck = false;
                Boolean skipWindowEventLog = false;

                // Each flag defaults to false: a failed TryParse sets it to false, and any
                // exception (such as a missing key) is swallowed, leaving the prior false value.
                try { if (!Boolean.TryParse(Parameter["skipKerberos"], out skipKerberosCheck)) { skipKerberosCheck = false; } } catch (Exception) { }
                try { if (!Boolean.TryParse(Parameter["skipEventLog"], out skipWindowEventLog)) { skipWindowEventLog = false; } } catch (Exception) { }
                // These flags are parsed only when the parameter is present and not empty;
                // otherwise they keep their false default.
                try { if (!isParameterEmpty("skipServiceTest") && !Boolean.TryParse(Parameter["skipServiceTest"], out checkserviceContinuousFailures)) { checkserviceContinuousFailures = false; } } catch (Exception) { }
                try { if (!isParameterEmpty("skipReplicationTest") && !Boolean.TryParse(Parameter["skipReplicationTest"], out checkreplications)) { checkreplications = false; } } catch (Exception) { }

                Boolean skipExtendedDFRSCheck = false;
                try { if (!isParameterEmpty("skipExtendedDFRSCheck") && !Boolean.TryParse(Parameter["skipExtendedDFRSCheck"], out skipExtendedDFRSCheck)) { skipExtendedDFRSCheck = false; } } catch (Exception) { }

                Boolean skipDomainLevelCheck = false;
                try { if (!isParameterEmpty("skipDomainLevelCheck") && !Boolean.TryParse(Parameter["skipDomainLevelCheck"], out skipDomainLevelCheck)) { skipDomainLevelCheck = false; } } catch (Exception) { }

                //Impersonation
                String username = String.Empty;
                String password = String.Empty;
                String domain = String.Empty;

                // Credentials are optional; an exception while reading them is ignored and leaves
                // the empty defaults.
                try
                {
                    if (!isParameterEmpty("username"))
                    {
                        username = Parameter["username"];
                    }

                    if (!isParameterEmpty("password"))
                    {
                        password = Parameter["password"];
                    }

                    if (!isParameterEmpty("domain"))
                    {
                        domain = Parameter["domain"];
                    }

                }
                catch (Exception) { }


                #endregion

                // Credentials are applied only when both username and password are non-empty; a
                // domain alone is ignored.
                if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
                {
                    // The helper returns the user in element 0 and the domain in element 1,
                    // presumably splitting a combined user setting from the separate domain value.
                    String[] userInfos = QuaneVex.Utilities.OSTools.getUserInfoFromUserandDomainSetting(username, domain);
                    username = userInfos[0];
                    domain = userInfos[1];

                    funcs.username = username;
                    funcs.password = password;
                    funcs.domain = domain;

                    // Only user and domain are logged; the password is left out of the log.
                    log4.Debug("Runs with impersonation, user: " + username + ",domain:" + domain);

                    _result = funcs.getActiveDirectoryHealth(useImpersonation, skipKerberosCheck, skipWindowEventLog, checkserviceContinuousFailures,
                        checkreplications, skipExtendedDFRSCheck, skipDomainLevelCheck, dbSensor, Guid, _result);
                }
                else
                {
                    // Clearing the fields matters because funcs is reused, so credentials from an
                    // earlier run would otherwise carry into this one.
                    funcs.username = String.Empty;
                    funcs.password = String.Empty;
                    funcs.domain = String.Empty;

                    _result = funcs.getActiveDirectoryHealth(useImpersonation, skipKerberosCheck, skipWindowEventLog, checkserviceContinuousFailures,
                    checkreplications, skipExtendedDFRSCheck, skipDomainLevelCheck, dbSensor, Guid, _result);
                }

            }
            catch (Exception ex)
            {
                log4.Error("Active Directory action", ex);

                // Any failure in parameter handling or the health check turns into an Unknown
                // state with a fixed message and an unknownErr value.
                _result.State = ResultState.Unknown;
                _result.Message = "Could not read health of active directory";
                _result.addValue("unknownErr", new ResultValue(ResultState.Unknown));
            }

            //Add summary
            ResultValue sumValue = new ResultValue(_result.State);
            // Added on both the success and failure paths, so the summary always mirrors the final
            // overall state.
            _result.addValue("summary", sumValue);

            return _result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List <AgentConfiguration> configurations = new List<AgentConfiguration>();
            try
            {
                // Non-domain controllers get an empty list, and so does any exception during
                // detection, which is only logged.
                if (DetectFunctions.isDomainController())
                {
                    AgentConfiguration adHealth = new AgentConfiguration(this.AgentType, "AD Health ", 5);
                    configurations.Add(adHealth);
                }
            }
            catch (Exception ex)
            {
                log4.Error("ActiveDirectory isInstallable", ex);
            }
            return configurations;
        }
    }
}
