/*
 * Describes one item installed by a single command, with the files that must be downloaded first,
 * as a data contract that is filled by its full constructor or by deserialization. The full
 * constructor checks the required strings and normalizes a few values, and AddFile appends
 * validated FileEntry items to the Files list that the parameterless constructor creates. Most
 * properties have private setters, so apart from TargetSoftwareIdentity and CustomVariables, the
 * values can change only through construction, deserialization or AddFile.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Solrovio.BSTOL.DataTransfer
{
    /// <summary>
    /// Represents a Microsoft update or any software that is installed by a single command.
    /// MswInstallationInformation can contain a list of files that need to be downloaded before the installation.
    /// The command may refer to the executed content directly or to a previously downloaded file.
    /// </summary>
    [DataContract]
    public class MswInstallationInformation
    {
        /// <summary>
        /// Identity, targetSoftwareIdentity, softwareName, softwareVersion and installationCommand
        /// must be non-empty; an empty string throws ArgumentNullException just like null does.
        /// </summary>
        public MswInstallationInformation(string identity, string softwareName, string softwareVersion, string installationCommand, string uninstallationCommand, string description, string targetSoftwareIdentity)
            : this()
        {
            if (string.IsNullOrEmpty(identity))
            {
                throw new ArgumentNullException("identity");
            }
            if (string.IsNullOrEmpty(targetSoftwareIdentity))
            {
                throw new ArgumentNullException("targetSoftwareIdentity");
            }
            if (string.IsNullOrEmpty(softwareName))
            {
                throw new ArgumentNullException("softwareName");
            }
            if (string.IsNullOrEmpty(softwareVersion))
            {
                throw new ArgumentNullException("softwareVersion");
            }
            if (string.IsNullOrEmpty(installationCommand))
            {
                throw new ArgumentNullException("installationCommand");
            }
            Identity = identity;
            SoftwareName = softwareName;
            SoftwareVersion = softwareVersion;
            InstallationCommand = installationCommand;
            // UninstallationCommand is not checked, so it may be null or empty.
            UninstallationCommand = uninstallationCommand;
            // A null description becomes an empty string, so Description is never null after this
            // constructor.
            Description = description ?? string.Empty;
            // Only this constructor creates CustomVariables; when the parameterless constructor is
            // used on its own, the list stays null until it is assigned.
            CustomVariables = new List<KeyValuePair<string, string>>();
            // The target identity is stored in lower case with invariant rules, for example
            // "App.X" becomes "app.x"; a later assignment through the public setter is stored as
            // given.
            TargetSoftwareIdentity = targetSoftwareIdentity.ToLowerInvariant();
        }

        /// <summary>
        /// Files is assigned here and otherwise only by deserialization; the full constructor chains
        /// here to get the list.
        /// </summary>
        public MswInstallationInformation()
        {
            Files = new List<FileEntry>();
        }

        #region Properties
        [DataMember]
        public string Identity { get; private set; }
        /// <summary>
        /// Has a public setter, unlike most members, so it can be reassigned after construction
        /// without the lower-casing the constructor applies.
        /// </summary>
        [DataMember]
        public string TargetSoftwareIdentity { get; set; }
        [DataMember]
        public string SoftwareName { get; private set; }
        [DataMember]
        public string SoftwareVersion { get; private set; }
        [DataMember]
        public string Description { get; private set; }
        [DataMember]
        public List<FileEntry> Files { get; private set; }
        [DataMember]
        public List<KeyValuePair<string, string>> CustomVariables { get; set; }
        [DataMember]
        public string InstallationCommand { get; private set; }
        [DataMember]
        public string UninstallationCommand { get; private set; }


        #endregion

        /// <summary>
        /// Builds the entry through the FileEntry constructor, so empty arguments throw before
        /// anything is added; entries keep the order in which they were added, and duplicates are
        /// not checked.
        /// </summary>
        public void AddFile(string relativeTargetFilename, string downloadUrl, string checksum)
        {
            Files.Add(new FileEntry(relativeTargetFilename, downloadUrl, checksum));
        }

        public override string ToString()
        {
            // Gives "Identity Version='command'"; for example, "pkg 1.0" with the command "setup
            // /q" becomes "pkg 1.0='setup /q'".
            return Identity + " " + SoftwareVersion + "='" + InstallationCommand + "'";
        }


        /// <summary>
        /// A file to download before installation: where it comes from, where it goes relative to
        /// the target, and the checksum of its content.
        /// </summary>
        [DataContract]
        public class FileEntry
        {
            /// <summary>
            /// All three values are required; a null or empty value throws ArgumentNullException,
            /// and values are not otherwise checked.
            /// </summary>
            public FileEntry(string relativeTargetName, string downloadUrl, string checksum)
            {
                if (string.IsNullOrEmpty(relativeTargetName))
                {
                    throw new ArgumentNullException("relativeTargetName");
                }
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    throw new ArgumentNullException("downloadUrl");
                }
                if (string.IsNullOrEmpty(checksum))
                {
                    throw new ArgumentNullException("checksum");
                }
                
                RelativeTargetName = relativeTargetName;
                DownloadUrl = downloadUrl;
                Checksum = checksum;
            }

            [DataMember]
            public string RelativeTargetName { get; private set; }
            
            [DataMember]
            public string DownloadUrl { get; private set; }

            [DataMember]
            public string Checksum { get; private set; }

            public override string ToString()
            {
                // Shows the source URL, then an arrow, then the relative target name.
                return DownloadUrl + " → " + RelativeTargetName;
            }
        }
    }
}
