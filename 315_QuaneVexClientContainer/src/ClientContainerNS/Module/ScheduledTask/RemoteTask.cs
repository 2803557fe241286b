using QuaneVex.Utilities.Crypto;
using System;
using System.Linq;
using System.Xml.Linq;

namespace QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask
{
    /// <summary>
    /// Holds the data for one remote script task; UserId and GroupId are read from XmlContent.
    /// </summary>
    public class RemoteTask
    {
        private XDocument _xmlDocument;
        private string _xmlContent;

        /// <summary>
        /// Remote task action.
        /// </summary>
        public UpdateAction Action { get; set; }

        /// <summary>
        /// Task ID.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Task XML Content.
        /// </summary>
        public string XmlContent
        {
            get { return _xmlContent; }
            set
            {
                _xmlContent = value;
                // The parsed document is cached on every assignment, so UserId and GroupId always
                // reflect the current XmlContent and are null when it does not parse.
                _xmlDocument = ParseXmlContent(value);
            }
        }

        /// <summary>
        /// User ID for privilege elevation.
        /// </summary>
        public string UserId => ExtractUserIdFromXml(_xmlDocument);

        /// <summary>
        /// Group ID for privilege elevation.
        /// </summary>
        public string GroupId => ExtractGroupIdFromXml(_xmlDocument);

        /// <summary>
        /// Script content that should be runned.
        /// </summary>
        public string ScriptContent { get; set; }

        /// <summary>
        /// The script arguments.
        /// </summary>
        public string Arguments { get; set; }

        /// <summary>
        /// The encrypted credentials that are used to authorize the remote task.
        /// </summary>
        public EncryptedCredentials AuthorizationCredentials { get; set; }

        /// <summary>
        /// The encrypted credentials that are used to run the remote task.
        /// </summary>
        public EncryptedCredentials TaskCredentials { get; set; }
        
        /// <summary>
        /// The PowerShell version preference stored on the remote task.
        /// </summary>
        public string PowershellVersion { get; set; }

        /// <summary>
        /// The PowerShell runtime determined from the stored task configuration.
        /// </summary>
        public PowerShellRuntimeKind DefaultPowerShellKind
        {
            get
            {
                PowerShellRuntimeKind defaultPowerShellKind = PowerShellRuntimeKind.WINDOWS_POWER_SHELL_5_1;

                if (!string.IsNullOrWhiteSpace(PowershellVersion))
                {
                    // A value that is not an enum member name or number leaves the default; on
                    // failure TryParse sets its output to zero, so the result then depends on the
                    // enum's zero member.
                    Enum.TryParse(PowershellVersion, out defaultPowerShellKind);
                }

                return defaultPowerShellKind;
            }
        }

        /// <summary>
        /// Optional fallback for compatibility scenarios where a non-preferred PowerShell can be used instead.
        /// The preferred runtime itself is still determined by <see cref="DefaultPowerShellKind"/>.
        /// </summary>
        public bool AllowPowershellVersionFallback { get; set; }

        /// <summary>
        /// Indicates whether cross-runtime fallback is allowed for the configured preferred runtime.
        /// </summary>
        public bool PowerShellKindFallback
        {
            get
            {
                // With no stored preference, falling back to another runtime is always allowed;
                // the flag only counts once a preference is set.
                if (string.IsNullOrWhiteSpace(PowershellVersion))
                {
                    return true;
                }

                return AllowPowershellVersionFallback;
            }
        }

        private XDocument ParseXmlContent(string xmlContent)
        {
            try
            {
                // Malformed or null content yields a null document instead of an exception from
                // the setter.
                return XDocument.Parse(xmlContent);
            }
            catch
            {
                return null;
            }
        }

        private string ExtractUserIdFromXml(XDocument xmlDocument)
        {
            if (xmlDocument == null)
                return null;

            // Matches by local name only, so the element is found under any namespace; the first
            // match in document order wins.
            var userIdElement = xmlDocument.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "UserId");

            return userIdElement?.Value;
        }

        private string ExtractGroupIdFromXml(XDocument xmlDocument)
        {
            if (xmlDocument == null)
                return null;

            var groupIdElement = xmlDocument.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "GroupId");

            return groupIdElement?.Value;
        }
    }
}
