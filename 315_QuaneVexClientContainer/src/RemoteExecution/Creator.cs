using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.Client.Container.RemoteExecution.ExecutionInformation;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.RemoteExecution;
using QuaneVex.Utilities;
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Security;

namespace QuaneVex.Client.Container.RemoteExecution
{
    /// <summary>
    /// Maps a command name to its execution type and enforces that execution's credential and admin
    /// requirements.
    /// </summary>
    internal class Creator
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Creator));
        public static IExecutionInformation create(JObject obj, ClientContainerProperties properties)
        {
            JToken token = null;

            var isService = false;
            var name = string.Empty;
            var args = string.Empty;

            var user = string.Empty;
            var domain = string.Empty;
            var password = string.Empty;

            if (obj.TryGetValue("isService", out token))
            {
                // The cast throws if the value is not a boolean, and Assistant.perform turns that
                // into a failure result.
                isService = (bool)token;
            }
            if (obj.TryGetValue("name", out token))
            {
                name = (string)token;
            }
            if (obj.TryGetValue("args", out token))
            {
                args = (string)token;
            }

            if (obj.TryGetValue("user", out token))
            {
                user = (string)token;
            }
            if (obj.TryGetValue("domain", out token))
            {
                domain = (string)token;
            }
            if (obj.TryGetValue("password", out token))
            {
                password = (string)token;
            }

            IExecutionInformation executionInformation = null;
            // Names are matched exactly and case-sensitively; an unknown name gives null.
            if (name == "inventory")
            {
                // The cast assumes properties really is a ContainerProperties; any other subclass
                // throws InvalidCastException here.
                executionInformation = new ExecutionInformation.InventoryInformation(new TokenCredentialInterceptor(((QuaneVex.DataTypes.Domain.ContainerProperties)properties).ServletUrl, (QuaneVex.DataTypes.Domain.ContainerProperties)properties), args.Contains("useCache"));
            }
            else if (name == "toolhouse")
            {
                // "useCache" is found by substring search, so any args text that contains it turns
                // caching on.
                executionInformation = new ExecutionInformation.ToolhouseInformation(args.Contains("useCache"));
            }
            else if (name == "pcvisit")
            {
                try
                {
                    // Here args must be a JSON object; text that is not JSON gives null, which the
                    // caller reports as unknown_execution.
                    var jargs = JObject.Parse(args);
                    var supporterId = JsonTools.getString(jargs, "supporterId");
                    var supporterPassword = JsonTools.getString(jargs, "supporterPassword");
                    var gateway = JsonTools.getString(jargs, "gateway");
                    executionInformation = new ExecutionInformation.PcVisitInformation(supporterId, supporterPassword, gateway);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            else if (name == "pcvisit_check")
            {
                try
                {
                    executionInformation = new ExecutionInformation.PcVisitCheckInformation();
                }
                catch
                {
                    return null;
                }
            }
            else if (name == "pcvisit_install")
            {
                try
                {
                    executionInformation = new ExecutionInformation.PcVisitInstallInformation(args);
                }
                catch (Exception ex)
                {
                    log4.Debug("pcvisit install ex", ex);
                    return null;
                }
            }
            else if (name == "pcvisit_start")
            {
                try
                {
                    executionInformation = new ExecutionInformation.PcVisitStartInformation();
                }
                catch
                {
                    return null;
                }
            }
            else if (name == "remote.powershell")
            {
                try
                {
                    var jargs = JObject.Parse(args);
                    var code = JsonTools.getString(jargs, "context");
                    var user_ = JsonTools.getString(jargs, "user");
                    // An absent or empty password becomes an empty read-only SecureString, not
                    // null.
                    var password_ = ToSecureString(JsonTools.getString(jargs, "password"));
                    var skipCredentialsCheck = JsonTools.getBool(jargs, "skipCredentialsCheck", false);
                    executionInformation = new ExecutionInformation.RemotePowershellInformation(code, skipCredentialsCheck, user_, password_, properties);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            else if (name == "remote.systemshutdown")
            {
                try
                {
                    var jargs = JObject.Parse(args);
                    // Reboot is the default when the "reboot" key is absent.
                    var reboot = JsonTools.getBool(jargs, "reboot", true);
                    var force = JsonTools.getBool(jargs, "force");
                    executionInformation = new ExecutionInformation.SystemShutdownInformation(reboot, force);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            // Reached when the name matched no branch.
            if (executionInformation == null)
            {
                return null;
            }

            // Domain, user and password all come from the top-level message, not from args, and
            // all three are required whenever either check applies.
            if (executionInformation.ValidCredentialsRequired || executionInformation.AdministratorRequired)
            {
                if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
                {
                    throw new Exception("missing_credentials");
                }
            }

            // Credentials are validated before the admin check, so a wrong password reports
            // invalid_credentials even for a user who is not an admin.
            if (executionInformation.ValidCredentialsRequired && (!validateCredentials(domain, user, password)))
            {
                throw new Exception("invalid_credentials");
            }

            if (executionInformation.AdministratorRequired && (!SecurityTools.isAdministrator(domain, user)))
            {
                throw new Exception("insufficient_credentials");
            }
            return executionInformation;
        }

        /// <summary>
        /// Copies the text into a SecureString and seals it; null or empty input yields an empty
        /// sealed string.
        /// </summary>
        private static SecureString ToSecureString(string plainText)
        {
            SecureString secureString = new SecureString();
            if (!string.IsNullOrEmpty(plainText))
            {

                foreach (char c in plainText)
                {
                    secureString.AppendChar(c);
                }
            }
            secureString.MakeReadOnly();
            return secureString;
        }

        /// <summary>
        /// Validates against the domain when the domain resolves to Active Directory, otherwise
        /// against local machine accounts.
        /// </summary>
        public static bool validateCredentials(string domain, string userName, string password)
        {
            // creates a domain or machine context
            PrincipalContext pc = getContext(domain);

            // validate the credentials
            string UserDomainName = Environment.UserDomainName;
            log4.Info("Domain Name: " + UserDomainName);
            // The using only covers validation, so the context gets disposed even when
            // ValidateCredentials throws.
            using (pc)
            {
                return pc.ValidateCredentials(userName, password, ContextOptions.Negotiate);
            }
        }
        static PrincipalContext getContext(string domain)
        {
            log4.Debug(domain);
            if (isActiveDirectory(domain))
            {
                log4.Debug("network is a active directory");
                // This uses the machine's current domain, not the domain named in the request.
                return new PrincipalContext(ContextType.Domain);
            }
            else
            {
                return new PrincipalContext(ContextType.Machine);
            }
        }
        /// <summary>
        /// Returns false for any lookup error, such as an unreachable or unknown domain, which
        /// makes the caller fall back to machine accounts.
        /// </summary>
        public static bool isActiveDirectory(string domainName)
        {
            bool retVal = false;
            try
            {
                DirectoryContext objContext = new DirectoryContext(DirectoryContextType.Domain, domainName);
                Domain objDomain = Domain.GetDomain(objContext);
                if (objDomain.DomainControllers.Count > 0)
                {
                    log4.Info(domainName + " is an Active Directory domain.");
                    retVal = true;
                }
                else
                {
                    log4.Info(domainName + " is not an Active Directory domain.");
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                log4.Error("Error: " + ex.Message);
            }
            catch (Exception ex)
            {
                log4.Error("Error: " + ex.Message);
            }
            return retVal;
        }
    }

}
