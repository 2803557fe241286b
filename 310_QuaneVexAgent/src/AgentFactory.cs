/*
 * Finds agent plugin types in DLLs under a Plugins folder beside the executing assembly, stores
 * them by simple type name, and builds configured GenericAgent instances on request. The
 * singleton's constructor runs the whole scan once, so agentsKnown is filled before any public
 * method can be called, and nothing in this class changes it afterwards. A DLL is loaded only
 * after an Authenticode trust check, a subject-name check and an X509 chain build that tries
 * online revocation first and offline revocation second. An encrypted, time-limited registry
 * override can skip these checks. The public methods create agents by name, either for real use
 * with a container link or as throwaway instances whose only job is to report their
 * configurations.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using Microsoft.Win32;
using QuaneVex.Utilities.Crypto;

namespace QuaneVex.Agent
{
    public sealed class AgentFactory
    {
        /// <summary>
        /// Subkey under HKEY_LOCAL_MACHINE. IsSignCheckBypassed opens it writable so that it can
        /// delete the override values once they have expired.
        /// </summary>
        private const string BypassRegistryPath = @"SOFTWARE\QuaneVex\Debug";
        /// <summary>
        /// Holds an encrypted round-trip ('O' format) timestamp. The override applies only while
        /// the current UTC time is earlier than this timestamp.
        /// </summary>
        private const string BypassTimestampKey = "AllowUnsignedPluginsUntil";
        /// <summary>
        /// Must be present and non-blank for the override to apply. Its text is copied into the
        /// security log line that getPlugins writes.
        /// </summary>
        private const string BypassEnabledByKey = "UnsignedPluginsEnabledBy";

        #region logging

        private static readonly log4net.ILog log4
            = log4net.LogManager.GetLogger(typeof (AgentFactory));

        #endregion

        #region singleton

        /// <summary>
        /// Created by the static initializer, so the plugin scan and every signature check run when
        /// AgentFactory is first accessed. Any exception that escapes loadPlugins surfaces as a
        /// TypeInitializationException.
        /// </summary>
        public static readonly AgentFactory Instance = new AgentFactory();

        #endregion

        #region private variables

        /// <summary>
        /// Maps a type's simple Name, not its namespace-qualified name, to the type. Two plugins
        /// exporting the same class name collide and only the first is kept. Lookups in createAgent
        /// are case-sensitive because the default string comparer is used.
        /// </summary>
        private readonly Dictionary<string, Type> agentsKnown = new Dictionary<string, Type>();

        #endregion

        #region c'tors

        private AgentFactory()
        {
            // The scan happens only here, so plugins copied into the folder after the singleton
            // exists are not picked up.
            loadPlugins();
        }

        #endregion

        #region private methods

        private void loadPlugins()
        {
            // The plugin root is a 'Plugins' folder combined onto the path that
            // PathTools.getExecutingAssemblyPath returns.
            var path = System.IO.Path.Combine(PathTools.getExecutingAssemblyPath(), "Plugins");
            log4.DebugFormat("plugin path: {0}", path);
            getPlugins(path);
        }

        /// <summary>
        /// Expects one subfolder per plugin and reads only the *.dll files directly inside each
        /// subfolder. DLLs placed in the root folder itself, or nested more deeply, are never
        /// examined.
        /// </summary>
        private void getPlugins(string path)
        {
            Assembly asm = null;
            // Creating a missing folder keeps GetDirectories below from throwing. On a fresh
            // install the scan then simply finds nothing.
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
                log4.DebugFormat("plugins path created: {0}", path);
            }

            // The override is read once, before the loop, so every DLL in this pass gets the same
            // treatment.
            var bypass = IsSignCheckBypassed();
            if (bypass.IsAllowed)
            {
                log4.Error("SECURITY: DLL signature check is DISABLED via " +
                    "AllowUnsignedPluginsUntil override. " +
                    "Enabled by: " + (bypass.EnabledBy ?? "unknown") +
                    ". All plugins will be loaded without verification!");
            }

            var pluginDirs = System.IO.Directory.GetDirectories(path);
            foreach (var pluginDir in pluginDirs)
            {
                log4.DebugFormat(" Plugin found: {0}", pluginDir);
                var plugIns = System.IO.Directory.GetFiles(pluginDir, "*.dll");
                foreach (var plugIn in plugIns)
                {
                    log4.DebugFormat("    DLL found: {0}", plugIn);

                    // With an active override the && short-circuits, so no certificate or
                    // revocation work is done for any DLL.
                    if (!bypass.IsAllowed && !IsDllSignedByQuaneVex(plugIn))
                    {
                        log4.ErrorFormat("Skipping unsigned or untrusted DLL: {0}", plugIn);
                        continue;
                    }

                    // Each of the listed load exceptions is only logged. Execution then falls
                    // through to the type scan below, which decides whether this file contributes
                    // anything.
                    try
                    {
                        asm = Assembly.LoadFrom(plugIn);
                    }
                    catch (System.IO.FileLoadException fle)
                    {
                        log4.Error("load assembly error", fle);
                    }
                    catch (ArgumentNullException ane)
                    {
                        log4.Error("assembly file is null", ane);
                    }
                    catch (BadImageFormatException bife)
                    {
                        log4.Error("bad image format", bife);
                    }
                    catch (System.IO.FileNotFoundException fnfex)
                    {
                        log4.Error("assembly assembly file not found", fnfex);
                    }
                    Type[] exportedPluginTypes = null;
                    // If GetTypes throws, the whole DLL is skipped rather than using a partial
                    // type list. For ReflectionTypeLoadException each loader exception is logged
                    // first.
                    try
                    {
                        exportedPluginTypes = asm.GetTypes();
                    }
                    catch (ReflectionTypeLoadException rex)
                    {
                        log4.Error("ref unnecessary assembly type", rex);
                        // The inner try ensures that a problem while walking LoaderExceptions does
                        // not stop the scan of the remaining DLLs.
                        try
                        {
                            log4.Error("loaderExCount: "+rex.LoaderExceptions.Length);
                            foreach (Exception ex in rex.LoaderExceptions)
                            {
                                log4.Error("loader exception", ex);
                            }
                        }
                        catch (Exception e)
                        {
                            log4.Error("ex in loaderEx", e);
                        }
                        continue;
                    }
                    catch (Exception e)
                    {
                        log4.Error("normal ex,unnecessary assembly type", e);
                        // Any other exception also skips this DLL, and the loop moves on to the
                        // next file.
                        continue;
                    }

                    foreach (var exportedPluginType in exportedPluginTypes)
                    {
                        asm.IsDefined(typeof (IAgent), false);
                        // A type is matched by an implemented interface whose simple name is
                        // IAgent. Abstract types, and types that do not derive from GenericAgent,
                        // are registered too; they only show up later as a null result from
                        // createAgent.
                        if (exportedPluginType.GetInterface("IAgent") != null)
                            try
                            {
                                // Dictionary.Add throws ArgumentException on a repeated Name. The
                                // catch keeps the first registration and logs the duplicate.
                                agentsKnown.Add(exportedPluginType.Name, exportedPluginType);
                            }
                            catch (Exception e)
                            {
                                log4.Error("duplicate agent " + exportedPluginType.Name, e);
                            }
                    }
                }
            }
            log4.Debug("plugins loaded");
        }

        /// <summary>
        /// Verifies that the DLL file is signed by quanevex GmbH by checking the certificate subject
        /// and validating the certificate chain with revocation checking.
        /// </summary>
        /// <param name="filePath">Path to the DLL to verify.</param>
        /// <returns>True if the DLL is signed by quanevex GmbH with a valid chain, false otherwise.</returns>
        private bool IsDllSignedByQuaneVex(string filePath)
        {
            // The checks run in a fixed order: Authenticode trust, subject name, issuer presence,
            // then chain building. The first failing step returns false, and any exception while
            // reading the certificate also yields false through the outer catch.
            try
            {
                if (!VerifyAuthenticodeSignature(filePath))
                {
                    log4.ErrorFormat("DLL '{0}' failed Authenticode signature verification", filePath);
                    return false;
                }

                // CreateFromSignedFile reads the signer certificate embedded in the file. An
                // unsigned file throws here, and the outer catch turns that into false.
                var cert = X509Certificate.CreateFromSignedFile(filePath);
                using (var certificate = new X509Certificate2(cert))
                {
                    // Check that the certificate subject names quanevex GmbH as organization or common name
                    if (!HasSubjectNameAttribute(certificate, "quanevex GmbH"))
                    {
                        log4.ErrorFormat("DLL '{0}' is not signed by quanevex GmbH (Subject: {1})", filePath, certificate.Subject);
                        return false;
                    }

                    // Verify the certificate has issuer information
                    if (string.IsNullOrEmpty(certificate.Issuer))
                    {
                        log4.ErrorFormat("DLL '{0}' has no issuer information", filePath);
                        return false;
                    }

                    // chainBuild ends up true only if one of the two chain attempts is accepted.
                    // usedOfflineFallback and acceptedWithSupplementalChainStatus only shape the
                    // final success log message.
                    bool chainBuild;
                    bool usedOfflineFallback = false;
                    bool acceptedWithSupplementalChainStatus = false;
                    // First attempt with online revocation checking
                    using (var chain = new X509Chain())
                    {
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                        // Online mode may fetch revocation data over the network. The five-second
                        // retrieval timeout limits how long a machine without network access waits
                        // before the offline retry.
                        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
                        chainBuild = chain.Build(certificate);

                        if (!chainBuild)
                        {
                            var requiresOfflineFallback = false;
                            var hasHardFailure = false;
                            var hasOnlySupplementalStatuses = true;

                            // Each status is classified. Revocation-unknown or offline-revocation
                            // flags request an offline retry, and any flag outside
                            // RevocationStatusUnknown, PartialChain and OfflineRevocation counts
                            // as a hard failure. For example, PartialChain alone is accepted as
                            // supplemental, while NotTimeValid combined with OfflineRevocation is
                            // a hard failure.
                            foreach (var status in chain.ChainStatus)
                            {
                                log4.DebugFormat("DLL '{0}' chain status (online check): {1} - {2}", filePath, status.Status, status.StatusInformation);

                                if (HasAnyStatus(status.Status, X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation))
                                {
                                    requiresOfflineFallback = true;
                                }

                                if (!HasOnlyAllowedStatuses(status.Status,
                                        X509ChainStatusFlags.RevocationStatusUnknown |
                                        X509ChainStatusFlags.PartialChain |
                                        X509ChainStatusFlags.OfflineRevocation))
                                {
                                    hasHardFailure = true;
                                    hasOnlySupplementalStatuses = false;
                                }
                            }

                            // A hard failure rejects the DLL at once, even if the same pass also
                            // asked for an offline retry.
                            if (hasHardFailure)
                            {
                                log4.ErrorFormat("DLL '{0}' failed certificate chain validation", filePath);
                                return false;
                            }

                            // Revocation problems take priority over accepting supplemental
                            // statuses. If both apply, the chain is rebuilt offline instead of
                            // being accepted now.
                            if (requiresOfflineFallback)
                            {
                                chainBuild = false;
                            }
                            else if (hasOnlySupplementalStatuses)
                            {
                                acceptedWithSupplementalChainStatus = true;
                                chainBuild = true;
                                log4.WarnFormat("DLL '{0}' chain build returned only supplemental statuses after successful Authenticode verification; accepting signature.", filePath);
                            }
                            else
                            {
                                log4.ErrorFormat("DLL '{0}' failed certificate chain validation", filePath);
                                return false;
                            }
                        }
                    }

                    // If online revocation check failed (no network), try offline with cached data
                    if (!chainBuild)
                    {
                        log4.InfoFormat("DLL '{0}' online revocation check failed (likely offline), retrying with cached CRL data", filePath);
                        usedOfflineFallback = true;
                        using (var chain = new X509Chain())
                        {
                            chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
                            chainBuild = chain.Build(certificate);

                            if (!chainBuild)
                            {
                                var hasHardFailure = false;
                                var hasOnlySupplementalStatuses = true;

                                // Uses the same allowed-flag rule as the online pass. Here
                                // revocation flags no longer trigger a retry; they count as
                                // supplemental.
                                foreach (var status in chain.ChainStatus)
                                {
                                    log4.ErrorFormat("DLL '{0}' chain status (offline check): {1} - {2}", filePath, status.Status, status.StatusInformation);

                                    if (!HasOnlyAllowedStatuses(status.Status,
                                            X509ChainStatusFlags.RevocationStatusUnknown |
                                            X509ChainStatusFlags.PartialChain |
                                            X509ChainStatusFlags.OfflineRevocation))
                                    {
                                        hasHardFailure = true;
                                        hasOnlySupplementalStatuses = false;
                                    }
                                }

                                if (hasHardFailure)
                                {
                                    // This rejection writes no summary line of its own; the
                                    // per-status error lines above form its log record.
                                    return false;
                                }

                                if (hasOnlySupplementalStatuses)
                                {
                                    acceptedWithSupplementalChainStatus = true;
                                    chainBuild = true;
                                    log4.WarnFormat("DLL '{0}' offline chain build returned only supplemental statuses after successful Authenticode verification; accepting signature.", filePath);
                                }
                            }
                        }
                    }

                    // For example, an offline retry that still reported only PartialChain produces
                    // the mode text 'offline (cached CRL) with supplemental chain statuses'.
                    var verificationMode = usedOfflineFallback
                        ? "offline (cached CRL)"
                        : "online";

                    if (acceptedWithSupplementalChainStatus)
                    {
                        verificationMode += " with supplemental chain statuses";
                    }

                    log4.DebugFormat(
                        "DLL '{0}' certificate chain validated successfully using {1} revocation checking",
                        filePath,
                        verificationMode);

                    return true;
                }
            }
            catch (Exception ex)
            {
                log4.ErrorFormat("DLL '{0}' is not signed or certificate could not be read: {1}", filePath, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Decodes the subject with one RDN per line and without quotes. Each line's attribute name
        /// is compared to O or CN, and its value to expectedName, case-insensitively after
        /// trimming. A line 'CN = Build Signer' matches expectedName 'build signer', while OU and
        /// all other attributes never match. Splitting at the first '=' keeps values that contain
        /// '=' intact, and lines with no name before '=' are skipped.
        /// </summary>
        private static bool HasSubjectNameAttribute(X509Certificate2 certificate, string expectedName)
        {
            var decoded = certificate.SubjectName.Decode(
                X500DistinguishedNameFlags.UseNewLines | X500DistinguishedNameFlags.DoNotUseQuotes);
            var parts = decoded.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var separator = part.IndexOf('=');
                if (separator <= 0)
                    continue;

                var attribute = part.Substring(0, separator).Trim();
                var value = part.Substring(separator + 1).Trim();
                if ((string.Equals(attribute, "O", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(attribute, "CN", StringComparison.OrdinalIgnoreCase)) &&
                    string.Equals(value, expectedName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HasAnyStatus(
            X509ChainStatusFlags actualStatus,
            X509ChainStatusFlags expectedStatus)
        {
            // True when at least one bit of expectedStatus is set. For example,
            // RevocationStatusUnknown|NotTimeValid tested against
            // RevocationStatusUnknown|OfflineRevocation returns true.
            return (actualStatus & expectedStatus) != 0;
        }

        private static bool HasOnlyAllowedStatuses(
            X509ChainStatusFlags actualStatus,
            X509ChainStatusFlags allowedStatuses)
        {
            // True when actualStatus has no bits outside allowedStatuses; NoError is zero, so it
            // passes either way. With the mask used above, PartialChain|OfflineRevocation passes
            // and PartialChain|UntrustedRoot does not.
            return actualStatus == X509ChainStatusFlags.NoError ||
                (actualStatus & ~allowedStatuses) == 0;
        }

        private bool VerifyAuthenticodeSignature(string filePath)
        {
            try
            {
                // WTD_REVOKE_NONE tells the trust check to skip revocation, which is left to the
                // chain builds that follow. A zero return means trusted; any other value, or an
                // exception, counts as untrusted.
                return QuaneVex.Crypto.ExecutableValidation.VerifyFileTrust(filePath, QuaneVex.Crypto.ExecutableValidation.WTD_REVOKE_NONE) == 0; // ERROR_SUCCESS
            }
            catch (Exception ex)
            {
                log4.WarnFormat("WinVerifyTrust failed for '{0}': {1}", filePath, ex.Message);
                return false;
            }
        }

        private SignBypassResult IsSignCheckBypassed()
        {
            // Grants the override only when the key exists, both values are present, and the
            // timestamp decrypts, parses and lies in the future. Every other path, including any
            // registry or decryption exception, returns Denied. If opening the key writable
            // throws, the catch denies as well.
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(BypassRegistryPath, true))
                {
                    if (key == null)
                        return SignBypassResult.Denied;

                    var encrypted = key.GetValue(BypassTimestampKey)?.ToString();
                    if (string.IsNullOrEmpty(encrypted))
                        return SignBypassResult.Denied;

                    var enabledBy = key.GetValue(BypassEnabledByKey)?.ToString();
                    if (string.IsNullOrWhiteSpace(enabledBy))
                    {
                        log4.Error("SECURITY: UnsignedPluginsEnabledBy is missing or empty. Bypass denied.");
                        return SignBypassResult.Denied;
                    }

                    var timestamp = DecryptBypassTimestamp(encrypted);
                    if (!timestamp.HasValue)
                        return SignBypassResult.Denied;

                    // The parse keeps the stored kind, and ToUniversalTime treats an
                    // unspecified-kind value as local time. A stored time one hour ahead of the
                    // current UTC time keeps the override active for that hour.
                    if (DateTime.UtcNow < timestamp.Value.ToUniversalTime())
                        return new SignBypassResult(true, enabledBy);

                    // Expired values are deleted on the first scan after expiry, so a stale
                    // override does not stay in the registry.
                    RemoveBypassKeys(key);
                    return SignBypassResult.Denied;
                }
            }
            catch (Exception ex)
            {
                log4.Error("Error reading registry for unsigned plugin check", ex);
                return SignBypassResult.Denied;
            }
        }

        private DateTime? DecryptBypassTimestamp(string encryptedValue)
        {
            // Exceptions from decrypt are not caught here; they reach the catch in
            // IsSignCheckBypassed and result in Denied.
            var decrypted = CryptoService.Instance.decrypt(encryptedValue, false);

            // Only an exact round-trip 'O' pattern is accepted. Any other text returns null, which
            // denies the override.
            if (DateTime.TryParseExact(decrypted, "O", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var timestamp))
                return timestamp;

            log4.Error("SECURITY: " + BypassTimestampKey + " could not be parsed as ISO 8601 'O' format after decryption: " + decrypted);
            return null;
        }

        private void RemoveBypassKeys(RegistryKey key)
        {
            // With false as the second argument, DeleteValue does not throw when the value is
            // already missing.
            key.DeleteValue(BypassTimestampKey, false);
            key.DeleteValue(BypassEnabledByKey, false);
            log4.Info("SECURITY: " + BypassTimestampKey + " has expired. Registry keys have been removed.");
        }

        /// <summary>
        /// created an agent of acc type
        /// </summary>
        /// <param name="agentType">type of agent as string</param>
        /// <param name="guid">agent's guid</param>
        /// <param name="containerId">guid of container hosting the agent</param>
        /// <returns>new GenericAgent</returns>
        public GenericAgent createAgent(string agentType, string guid, string containerId)
        {
            // Agents created without an explicit link receive DummyContainerLink.Instance. The
            // throwaway instances built by the configuration helpers below go through this
            // overload.
            return createAgent(agentType, guid, containerId, DummyContainerLink.Instance);
        }

        /// <summary>
        /// Returns null rather than throwing for an unknown name, a failing constructor, or a
        /// registered type that is not a GenericAgent, so callers must check the result.
        /// </summary>
        public GenericAgent createAgent(string agentType, string guid, string containerId, ContainerLink.IContainerLink containerLink)
        {
            Type outType;
            if (agentsKnown.ContainsKey(agentType) == false)
            {
                log4.Error(string.Format("diff agent name: " + agentType));
                return null;
            }
            outType = agentsKnown[agentType];
            GenericAgent outObject = null;
            try
            {
                // Needs an accessible parameterless constructor. The 'as' cast yields null for a
                // type that implements IAgent but does not derive from GenericAgent.
                outObject = Activator.CreateInstance(outType) as GenericAgent;
            }
            catch (Exception e)
            {
                log4.Error("can't create agent", e);
                return null;
            }
            if (outObject != null)
            {
                // Only the first AgentAttribute declared directly on the type is read, because
                // inherit is false. Without one, the metadata properties keep whatever values the
                // agent's constructor set.
                var attribute = outType.GetCustomAttributes(typeof (AgentAttribute), false);
                AgentAttribute attr = null;
                if (attribute.Length == 0)
                {
                    log4.Warn("no attributs available");
                }
                else
                {
                    attr = (AgentAttribute) attribute[0];
                    outObject.Author = attr.Author;
                    outObject.Name = attr.Name;
                    outObject.CreateDate = attr.CreateDate;
                    outObject.Version = attr.Version;
                    outObject.AgentType = attr.AgentType;
                }
                // Identity and container link are set after the metadata, so they are assigned
                // whether or not the attribute exists.
                outObject.Guid = guid;
                outObject.ContainerId = containerId;

                outObject.ContainerLink = containerLink;
            }

            return outObject;
        }

        /// <summary>
        /// gets configuration from all agents that provide some and returns those
        /// </summary>
        /// <returns></returns>
        public List<AgentConfiguration> getPossibleAgents()
        {
            // Builds one throwaway agent per registered name, using a 'temp-' guid and 'dummy-id'
            // as the container, and concatenates their configurations. A null from createAgent
            // makes getConfigurations throw; the general catch logs that and moves on.
            List<AgentConfiguration> configurations;

            configurations = new List<AgentConfiguration>();
            foreach (var agentAttribute in agentsKnown.Keys)
            {
                try
                {
                    GenericAgent genericAgent;
                    genericAgent = createAgent(agentAttribute, "temp-" + Guid.NewGuid(), "dummy-id");
                    configurations.AddRange(genericAgent.getConfigurations());
                    log4.InfoFormat("agent {0} has shadows", genericAgent.Name);
                }
                catch (NotImplementedException)
                {
                    // if the GA does not implement the interface, we just don't add the configurations
                }
                catch (Exception e)
                {
                    // Any exception whose message contains the default NotImplementedException
                    // text is silenced, whatever its type. All other exceptions are logged
                    // together with the agent name.
                    if (!e.Message.Contains("The method or operation is not implemented"))
                    {
                        log4.ErrorFormat("can not get configurations for agent {0}", agentAttribute);
                        log4.Error(e);
                    }
                }
            }
            return configurations;
        }

        public List<string> getAllAgentTypes()
        {
            List<string> res;

            // Returns a new list holding the registered names, so callers can change it without
            // affecting agentsKnown.
            res = new List<string>();
            foreach (var agentAttribute in agentsKnown.Keys)
            {
                res.Add(agentAttribute);
            }
            return res;
        }

        public List<GenericAgent> getAllAgents()
        {
            // Instantiates every registered type once, catching only exceptions. A null returned
            // by createAgent is still added, so callers may find null elements.
            var agents = new List<GenericAgent>();
            foreach (var agentTypeName in agentsKnown.Keys)
                try
                {
                    GenericAgent genericAgent;
                    genericAgent = createAgent(agentTypeName, "temp-" + Guid.NewGuid(), "dummy-id");
                    agents.Add(genericAgent);
                }
                catch (NotImplementedException)
                {
                    // if the agent does not implement the interface, we just don't add it
                }
                catch (Exception e)
                {
                    log4.ErrorFormat("can not create generic agent for {0}", agentTypeName);
                    log4.Error(e);
                }
            return agents;
        }

        public List<AgentConfiguration> getPredefinedConfigurations(string agentType)
        {
            // Any exception while creating the agent or reading its configurations ends in the
            // empty list returned at the bottom.
            try
            {
                GenericAgent genericAgent;
                genericAgent = createAgent(agentType, "temp-" + Guid.NewGuid(), "dummy-id");
                return getPredefinedConfigurations(genericAgent);
            }
            catch (NotImplementedException)
            {
                // if the agent does not implement the interface, we just don't add the configurations
            }
            catch (Exception e)
            {
                log4.ErrorFormat("can not create generic agent for {0}", agentType);
                log4.Error(e);
            }
            return new List<AgentConfiguration>();
        }

        public List<AgentConfiguration> getPredefinedConfigurations(GenericAgent genericAgent)

        {
            try
            {
                // A null returned from getConfigurations would throw on Count and fall into the
                // catch below, which yields an empty list.
                var predefinedConfigurations = genericAgent.getConfigurations();
                if (predefinedConfigurations.Count > 0)
                    log4.InfoFormat("agent {0} has shadows", genericAgent.Name);
                else
                    log4.InfoFormat("agent {0} has no shadows", genericAgent.Name);
                return predefinedConfigurations;
            }
            catch (NotImplementedException)
            {
                // if the GA does not implement the interface, we just don't add the configurations
            }
            catch (Exception e)
            {
                // Uses the same message-text filter as getPossibleAgents, so the default
                // not-implemented message is never logged even when it arrives wrapped in another
                // exception type.
                if (!e.Message.Contains("The method or operation is not implemented"))
                {
                    log4.ErrorFormat("can not get configurations for agent {0}", genericAgent.AgentType);
                    log4.Error(e);
                }
            }
            // For a non-null agent, every failure path ends here, so the caller receives an empty
            // list rather than null.
            return new List<AgentConfiguration>();
        }

        #endregion
    }
}
