/*
 * Checks whether an agent host can run the PowerShell-based modules for Exchange, VMware, Hyper-V
 * and SharePoint. Each test method loads an embedded .ps1 script, sends it with parameters through
 * IContainerLink.DirectPowerShell, and, when the queue reports Finished, searches the script
 * output for known error texts to set flags on a RequirementsResult. Any other state, or any
 * exception, sets UnknownError instead. AreScriptsAllowed reads the PowerShell execution policy
 * from this machine's registry, and getExchangeServerVersion finds the Exchange server in Active
 * Directory so its release year can be passed to the Exchange script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using log4net;
using System.DirectoryServices;
using QuaneVex.Utilities;
using Microsoft.Win32;
using System.Net;

namespace QuaneVex.Agents.Helpers.Windows.PowerShell
{
    /// <summary>
    /// SEE-958 Central Module PowerShell (Requirements)
    /// </summary>
    public class PSRequirements
    {
        /// <summary>
        /// One logger shared by all static methods; failures are mostly logged at debug level.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PSRequirements));

        /// <summary>
        /// SEE-958 Exchange requirements check
        /// </summary>
        /// <param name="link"></param>
        /// <param name="agentGuid"></param>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public static RequirementsResult testForExchangeRequirements(IContainerLink link, string agentGuid, string server, string username, string password, string domain, string authMethod)
        {
            // The result starts with Fullfilled true; each failed check only ever clears it.
            RequirementsResult result = new RequirementsResult();
            try
            {
                // The version lookup runs before the script and yields -1 when no known version is
                // found.
                int exVersion = getExchangeServerVersion(server);                
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                bool useRemote = true;
                // A remote session is used only when username, password and domain are all
                // non-empty; since the test compares with string.Empty, a null value counts as
                // set.
                if (username == string.Empty || password == string.Empty || domain == string.Empty)
                {
                    useRemote = false;
                }

                if (useRemote)
                {
                    parameters.Add("user", username);
                    // The password is passed through PowerShellAPI.Encrypt before it goes into the
                    // script parameters.
                    parameters.Add("pass", PowerShellAPI.Encrypt(password));
                    parameters.Add("domain", domain);

                    // authMethod is optional; the script receives it only when a value is given.
                    if (!String.IsNullOrEmpty(authMethod))
                    {
                        parameters.Add("authMethod", authMethod);
                    }

                    // useRemote is passed as the integer 1 or 0, with servername only in the
                    // remote case.
                    parameters.Add("useRemote", 1);
                    parameters.Add("servername", server);
                }
                else
                {
                    parameters.Add("useRemote", 0);
                }
                parameters.Add("versionInfo", exVersion);

                // The resource name must match the embedded script's namespace-qualified name, or
                // no stream is found.
                byte[] file = StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.Helpers.Windows.PowerShell.TestExchange.ps1"));
                PSResult psResult = new PSResult();
                psResult = link.DirectPowerShell(agentGuid, file, parameters, psResult);
                // Output is only inspected for a Finished run; any other state is treated as an
                // unknown error.
                if (psResult.CurrentState == QueueStatus.Finished)
                {
                    // A restrictive execution policy sets ScriptExecutionErr but leaves Fullfilled
                    // unchanged.
                    if (!AreScriptsAllowed())
                    {
                        result.ScriptExecutionErr = true;
                    }
                    // The checks are independent, so several error flags can be set by one run.
                    if (!isExchangeTargetAvailable(psResult.Result))
                    {
                        result.RemoteHostNotAvailable = true;
                        result.Fullfilled = false;
                    }
                    if (!isExchangeLoginCorrect(psResult.Result))
                    {
                        result.CredentialErr = true;
                        result.Fullfilled = false;
                    }
                    if (!isExchangeModuleLoadedOrAvailable(psResult.Result))
                    {
                        result.AddInsNotLoadedOrFound = true;
                        result.Fullfilled = false;
                    }
                }
                else
                {
                    // The script did not reach the Finished state, so its output is not examined.
                    result.UnknownError = true;
                    result.Fullfilled = false;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged at debug level and the result is marked as an unknown
                // error with Fullfilled false.
                log4.Debug("PSRequirements, exchange, failed", e);
                result.UnknownError = true;
                result.Fullfilled = false;
            }
            return result;
        }

        /// <summary>
        /// SEE-1145 VMware module requirements
        /// </summary>
        /// <param name="link"></param>
        /// <param name="agentGuid"></param>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static RequirementsResult testForVMwareRequirements(IContainerLink link, string agentGuid, string server, string username, string password)
        {
            // Unlike the Exchange test there is no local mode: server, username and the encrypted
            // password are always passed.
            RequirementsResult result = new RequirementsResult();
            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("server", server);
                parameters.Add("username", username);
                parameters.Add("password", PowerShellAPI.Encrypt(password));
                byte[] file = StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.Helpers.Windows.PowerShell.TestVMware.ps1"));
                PSResult psResult = new PSResult();
                psResult = link.DirectPowerShell(agentGuid, file, parameters, psResult);
                if (psResult.CurrentState == QueueStatus.Finished)
                {
                    if (!AreScriptsAllowed())
                    {
                        result.ScriptExecutionErr = true;
                    }
                    // A missing PowerCLI command shows up as CommandNotFoundException in the
                    // output.
                    if (!isVMwarePowerCLIModuleLoadedOrAvailable(psResult.Result))
                    {
                        result.AddInsNotLoadedOrFound = true;
                        result.Fullfilled = false;
                    }
                    if (!isVMwarePowerCLITargetAvailable(psResult.Result))
                    {
                        result.RemoteHostNotAvailable = true;
                        result.Fullfilled = false;
                    }
                    if (!isVMwarePowerCLILoginCorrect(psResult.Result))
                    {
                        result.CredentialErr = true;
                        result.Fullfilled = false;
                    }
                    // isVMwarePowerCLICertificateInvalid returns true when neither certificate
                    // error text is present, so its negation marks a certificate problem.
                    if (!isVMwarePowerCLICertificateInvalid(psResult.Result))
                    {
                        result.CertificateErr = true;
                        result.Fullfilled = false;
                    }
                }
                else
                {
                    result.UnknownError = true;
                    result.Fullfilled = false;
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from reading the embedded script, marks the result
                // as an unknown error.
                log4.Debug("PSRequirements, vmware, failed", e);
                result.UnknownError = true;
                result.Fullfilled = false;
            }
            return result;
        }

        /// <summary>
        /// SEE-1145 VMware module requirements
        /// </summary>
        /// <param name="link"></param>
        /// <param name="agentGuid"></param>
        public static void installVMwarePowerCLIRequirements(IContainerLink link, string agentGuid)
        {
            // The install script gets no parameters, and failures are only logged; the caller is
            // not told whether the install worked.
            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                byte[] file = StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.Helpers.Windows.PowerShell.InstallVMwareModule.ps1"));
                PSResult psResult = new PSResult();
                psResult = link.DirectPowerShell(agentGuid, file, parameters, psResult);
                // When the run does not finish, whatever output the queue returned is logged at
                // debug level.
                if(psResult.CurrentState != QueueStatus.Finished)
                {
                    log4.Debug("Failed VMware Module install: " + psResult.Result);
                }
            }
            catch (Exception e)
            {
                log4.Debug("PSRequirements, vmware install failed", e);
            }
        }

        /// <summary>
        /// SEE-1146 HyperV module requirements
        /// </summary>
        /// <param name="link"></param>
        /// <param name="agentGuid"></param>
        /// <returns></returns>
        public static RequirementsResult testForHyperVRequirements(IContainerLink link, string agentGuid)
        {
            // Hyper-V checking needs no credentials or target; only module availability is tested.
            RequirementsResult result = new RequirementsResult();
            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                byte[] file = StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.Helpers.Windows.PowerShell.TestHyperV.ps1"));
                PSResult psResult = new PSResult();
                psResult = link.DirectPowerShell(agentGuid, file, parameters, psResult);
                if (psResult.CurrentState == QueueStatus.Finished)
                {
                    if (!AreScriptsAllowed())
                    {
                        result.ScriptExecutionErr = true;
                    }
                    if (!isHyperVModuleLoadedOrAvailable(psResult.Result))
                    {
                        result.AddInsNotLoadedOrFound = true;
                        result.Fullfilled = false;
                    }
                }
                else
                {
                    result.UnknownError = true;
                    result.Fullfilled = false;
                }
            }
            catch (Exception e)
            {
                log4.Debug("PSRequirements, hyper-v, failed", e);
                result.UnknownError = true;
                result.Fullfilled = false;
            }
            return result;
        }

        /// <summary>
        /// SEE-1147 SharePoint module requirements
        /// </summary>
        /// <param name="link"></param>
        /// <param name="guid"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static RequirementsResult testForSharePointRequirements(IContainerLink link, string guid, string version)
        {
            RequirementsResult result = new RequirementsResult();
            try
            {
                PSResult psResult = new PSResult();
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                byte[] file = StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.Helpers.Windows.PowerShell.TestSharePoint.ps1"));
                // Exact string comparison: only "2010" passes true to the DirectPowerShell
                // overload's flag, and every other value, including null, passes false.
                if (version == "2010")
                {
                    psResult = link.DirectPowerShell(guid, file, parameters, true, psResult);
                }
                else
                {
                    psResult = link.DirectPowerShell(guid, file, parameters, false, psResult);
                }
                if (psResult.CurrentState == QueueStatus.Finished)
                {
                    if (!AreScriptsAllowed())
                    {
                        result.ScriptExecutionErr = true;
                    }
                    // Only module availability is checked for SharePoint; there is no target or
                    // login test.
                    if (!isSharePointModuleLoadedOrAvailable(psResult.Result))
                    {
                        result.AddInsNotLoadedOrFound = true;
                        result.Fullfilled = false;
                    }
                }
                else
                {
                    result.UnknownError = true;
                    result.Fullfilled = false;
                }
            }
            catch (Exception e)
            {
                log4.Debug("PSRequirements, sharepoint, failed", e);
                result.UnknownError = true;
                result.Fullfilled = false;
            }
            return result;
        }

        /// <summary>
        /// SEE-958 Check for login name <> user exchange server
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool isExchangeLoginCorrect(string result)
        {
            // A null result throws here, which the caller's catch turns into UnknownError.
            return (!(result.Contains("LogonFailure,PSSessionOpenFailed")));
        }

        /// <summary>
        /// SEE-958 if result contains proper Exchange error
        /// meaning, exchange modules are properly loaded
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool isExchangeModuleLoadedOrAvailable(string result)
        {
            //  The term 'get-ExchangeServer' is not recognized as the name of a cmdlet, function, script file, or operable program. 
            return (!result.Contains("ObjectNotFound: (get-ExchangeServer:String)"));
        }

        /// <summary>
        /// SEE-958 remote PS server is available?
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool isExchangeTargetAvailable(string result)
        {
            // The remote host counts as unavailable only when the session open failed with a
            // network-path error.
            return (!(result.Contains("NetworkPathNotFound,PSSessionOpenFailed")));
        }

        /// <summary>
        /// SEE-1145 if result contains proper error meaning module is not loaded
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool isVMwarePowerCLIModuleLoadedOrAvailable(string result)
        {
            // Any CommandNotFoundException in the output, not only one from PowerCLI, counts as
            // the module missing.
            return (!result.Contains("CommandNotFoundException"));
        }

        /// <summary>
        /// SEE-1145 verify the target is available
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool isVMwarePowerCLITargetAvailable(string result)
        {
            // Either an address/port message or a name resolution failure marks the target as
            // unavailable.
            return ((!result.Contains("Please verify that the network address and port are correct")) && (!(result.Contains("Could not resolve the"))));
        }

        /// <summary>
        /// SEE-1145 check for login credentials correctness
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool isVMwarePowerCLILoginCorrect(string result)
        {
            // Matches the start of the Connect-VIServer invalid login error identifier.
            return (!(result.Contains("[Connect-VIServer], InvalidLog")));
        }

        /// <summary>
        /// SEE-1145 check for valid https on target
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool isVMwarePowerCLICertificateInvalid(string result)
        {
            // The first text includes a trailing space, so only that exact sequence matches.
            return ((!result.Contains("InvalidCertificateAction ")) && (!result.Contains("Could not establish trust relationship for the SSL/TLS")));
        }

        /// <summary>
        /// SEE-1146 
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool isHyperVModuleLoadedOrAvailable(string result)
        {
            // Either a missing command or a module-not-found error marks the Hyper-V module as
            // unavailable.
            return ((!result.Contains("CommandNotFoundException")) && (!result.Contains("Modules_ModuleNotFound")));
        }

        /// <summary>
        /// SEE-1147
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool isSharePointModuleLoadedOrAvailable(string result)
        {
            // The SharePoint snap-in name appearing in an InvalidArgument error means it could not
            // be loaded.
            return (!result.Contains("InvalidArgument: (Microsoft.SharePoint.PowerShell:String)"));
        }

        /// <summary>
        /// SEE-958 PowerShell ExecutionPolicy for LocalMachine check if it is not in Restricted mode.
        /// </summary>
        /// <returns></returns>
        public static bool AreScriptsAllowed()
        {
            // Returns true when the key is absent or reading it fails; only the policies
            // Restricted and AllSigned, or a missing value, give false. Values such as
            // RemoteSigned, Unrestricted or Bypass give true.
            bool scriptsAllowed = true;
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell");
                if (key != null)
                {
                    // GetValue's default of "" turns a missing ExecutionPolicy value into the
                    // empty case handled below.
                    String executionPolicy = key.GetValue("ExecutionPolicy", "").ToString();
                    switch (executionPolicy)
                    {
                        case "Restricted":
                        case "AllSigned":
                        case "":
                            scriptsAllowed = false;
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Helpers PowerShell,ExecutionPolicy check", e);
            }
            finally
            {
                // The key is closed in finally so the handle is released even when reading the
                // value throws; errors on close are ignored.
                try
                {
                    if (key != null)
                    {
                        key.Close();
                        key = null;
                    }
                }
                catch (Exception e)
                {
                }
            }
            return scriptsAllowed;
        }

        /// <summary>
        /// SEE-958 Get the exchange version
        /// 2003 = 6.5.xxxx.xx
        /// 2007 = 8.x.xxx.xx
        /// 2010 = 14.x.xxxx.xx
        /// 2013 = 15.x.xxx.xx
        /// 2016 = 16.x.xxx.xx
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public static int getExchangeServerVersion(string server)
        {
            // Returns a release year, or -1 when the version text is empty or matches no known
            // prefix, for example when no AD entry matches the server.
            int exVersion = -1;
            string versionInfo = "";
            try
            {
                // Any failure in the directory lookup, such as no reachable domain, falls through
                // to the catch below and its fallback version.
                string domainName = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().ToString();
                // rootDSE supplies the configuration naming context, and that partition is
                // searched for every object of class msExchExchangeServer.
                using (DirectoryEntry nc = new DirectoryEntry(string.Format("LDAP://{0}/rootDSE", domainName)))
                using (DirectoryEntry serverNC = new DirectoryEntry(string.Format("LDAP://{0}/{1}", domainName, nc.Properties["configurationNamingContext"].Value.ToString())))
                using (DirectorySearcher expLoc = new DirectorySearcher(serverNC, "(&(objectClass=msExchExchangeServer))"))
                {
                    SearchResultCollection resCol = expLoc.FindAll();
                    log4.Debug("ad detection results: " + resCol.Count);
                    foreach (SearchResult result in resCol)
                    {
                        //serialNumber is not in AD, just in exchange settings
                        DirectoryEntry props = result.GetDirectoryEntry();
                        // With a server name, only its first DNS label is compared,
                        // case-insensitively: "EX01.corp.local" matches an entry named "ex01".
                        // With an empty name the local host name is used; a null name throws and
                        // takes the fallback.
                        if (!server.Equals(string.Empty))
                        {
                            if (props.Properties["name"].Value.ToString().ToLower().Equals(server.Split('.')[0].ToLower()))
                            {
                                versionInfo = props.Properties["serialNumber"].Value.ToString();
                                break;
                            }
                        }
                        else
                        {
                            if (props.Properties["name"].Value.ToString().ToLower().Equals(Dns.GetHostName().ToLower()))
                            {
                                versionInfo = props.Properties["serialNumber"].Value.ToString();
                                break;
                            }
                        }                        
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Exchange Health, server Version detection error :'(", e);
                // The fallback string contains "8.3", so the mapping below turns it into 2007.
                versionInfo = "8.3.083.6"; //Exchange 2007
            }
            try
            {
                try
                {
                    // Everything from the first "(" on is dropped before matching, e.g. "14.3 (x)"
                    // becomes "14.3 ".
                    if(versionInfo.Contains("("))
                    {
                        versionInfo = versionInfo.Remove(versionInfo.IndexOf("("));
                    }
                }
                catch (Exception e) { }
                // Plain substring tests in this order decide the year; for example "14.3 " gives
                // 2010, and text matching none of the prefixes gives -1.
                if (versionInfo.Contains("6.5"))
                {
                    exVersion = 2003;
                }
                else if(versionInfo.Contains("8.0") || versionInfo.Contains("8.1") || versionInfo.Contains("8.2") || versionInfo.Contains("8.3"))
                {
                    exVersion = 2007;
                }
                else if (versionInfo.Contains("14.0") || versionInfo.Contains("14.1") || versionInfo.Contains("14.2") || versionInfo.Contains("14.3"))
                {
                    exVersion = 2010;
                }
                else if (versionInfo.Contains("15.0") || versionInfo.Contains("15.1") || versionInfo.Contains("15.2") || versionInfo.Contains("15.3"))
                {
                    exVersion = 2013;
                }
                else if (versionInfo.Contains("16.0") || versionInfo.Contains("16.1") || versionInfo.Contains("16.2") || versionInfo.Contains("16.3"))
                {
                    exVersion = 2014;
                }
                else
                {
                    exVersion = -1;
                }
            }
            catch(Exception e)
            {
            }
            return exVersion;
        }
    }

    /// <summary>
    /// PowerShell requirements result
    /// </summary>
    public class RequirementsResult
    {
        /// <summary>
        /// Starts true and is only set to false by failed checks; callers read it as the overall
        /// verdict.
        /// </summary>
        private bool fullfilled = true;
        /// <summary>
        /// boolean indicator if requirements are fulfilled
        /// </summary>
        public bool Fullfilled
        {
            get { return fullfilled; }
            set { fullfilled = value; }
        }

        /// <summary>
        /// Set when the output shows a logon failure (Exchange) or an invalid login (VMware).
        /// </summary>
        private bool credentialErr = false;
        public bool CredentialErr
        {
            get { return credentialErr; }
            set { credentialErr = value; }
        }

        /// <summary>
        /// Only the VMware test sets this flag.
        /// </summary>
        private bool certificateErr = false;
        public bool CertificateErr
        {
            get { return certificateErr; }
            set { certificateErr = value; }
        }

        /// <summary>
        /// Set from the local execution policy; it does not affect Fullfilled.
        /// </summary>
        private bool scriptExecutionErr = false;
        public bool ScriptExecutionErr
        {
            get { return scriptExecutionErr; }
            set { scriptExecutionErr = value; }
        }

        /// <summary>
        /// Set by every test when its module, snap-in or commands could not be loaded.
        /// </summary>
        private bool addInsNotLoadedOrFound = false;
        public bool AddInsNotLoadedOrFound
        {
            get { return addInsNotLoadedOrFound; }
            set { addInsNotLoadedOrFound = value; }
        }

        /// <summary>
        /// Set by the Exchange and VMware tests when the target could not be reached.
        /// </summary>
        private bool remoteHostNotAvailable = false;
        public bool RemoteHostNotAvailable
        {
            get { return remoteHostNotAvailable; }
            set { remoteHostNotAvailable = value; }
        }

        /// <summary>
        /// Set when the script run does not finish or when any exception is caught during a test.
        /// </summary>
        private bool unknownError = false;
        public bool UnknownError
        {
            get { return unknownError; }
            set { unknownError = value; }
        }
    }
}
