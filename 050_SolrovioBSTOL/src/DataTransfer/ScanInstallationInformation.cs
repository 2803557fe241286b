/*
 * Immutable description of a downloadable installation package, checked when it is built in code.
 * The public constructor requires the identity, URL, file name, install command and checksum, and
 * leaves the arguments and the two flags free. The private parameterless constructor lets a
 * serializer create instances, after which private setters receive the data members.
 */
using System;
using System.Runtime.Serialization;


namespace Solrovio.BSTOL.DataTransfer
{
    /// <summary>
    /// Represents an EXE, MSI or SCCM deployment package.  
    /// </summary>
    [DataContract]
    public class ScanInstallationInformation
    {
        /// <summary>
        /// Null or empty values for identity, url, fileName, installCommand or checksum throw
        /// ArgumentNullException, checked in that order, so only the first missing one is reported.
        /// </summary>
        public ScanInstallationInformation(string identity, string url, string fileName,
            string installCommand, string installArguments, string checksum, bool extractPriorInstallation, bool rebootRequired)
            : this()
        {
            if (string.IsNullOrEmpty(identity))
            {
                throw new ArgumentNullException("identity");
            }
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }
            if (string.IsNullOrEmpty(installCommand))
            {
                throw new ArgumentNullException("installCommand");
            }
            if (string.IsNullOrEmpty(checksum))
            {
                throw new ArgumentNullException("checksum");
            }
            
            Identity = identity;
            Url = url;
            FileName = fileName;
            InstallCommand = installCommand;
            // installArguments is not checked and may be null or empty.
            InstallArguments = installArguments;
            Checksum = checksum;
            ExtractPriorInstallation = extractPriorInstallation;
            RebootRequired = rebootRequired;
        }

        /// <summary>
        /// Only used by deserialization; it leaves every property at its default until the data
        /// members are set.
        /// </summary>
        private ScanInstallationInformation()
        {
        }

        /// <summary>
        /// All members are read-only to callers and are set only by the public constructor or by deserialization.
        /// </summary>
        [DataMember]
        public string Identity { get; private set; }

        [DataMember]
        public string Url { get; private set; }
        
        [DataMember]
        public string FileName { get; private set; }
        
        [DataMember]
        public string InstallArguments { get; private set; }
        
        [DataMember]
        public string InstallCommand { get; private set; }
        /// <summary>
        /// Passed in by the constructor with no other logic attached here.
        /// </summary>
        [DataMember]
        public bool ExtractPriorInstallation { get; private set; }
        [DataMember]
        public string Checksum { get; private set; }
        [DataMember]
        public bool RebootRequired { get; private set; }
        public override string ToString()
        {
            // Leaves out the URL, checksum and flags; a null InstallArguments prints as
            // "Arguments=''".
            return "Identity='" + Identity + "' FileName='" + FileName + "'; Command='" + InstallCommand +
                   "', Arguments='" + InstallArguments + "'";
        }
    }
}
