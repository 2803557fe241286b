using System;
using System.Security.Cryptography.X509Certificates;

namespace QuaneVex.Agents.RebootDetectAgent
{
    /// <summary>
    /// Class for our Signature details
    /// </summary>
    class SignatureDetails
    {
        /// <summary>
        /// String for our file path
        /// </summary>
        private string filePath;
        /// <summary>
        /// String for our subject
        /// </summary>
        private string subject;
        /// <summary>
        /// String for our Issuer
        /// </summary>
        private string issuer;
        /// <summary>
        /// A DateTime field for when the signing certificate becomes valid
        /// </summary>
        private DateTime notBefore;
        /// <summary>
        /// A DateTime field for when the signing certificate expires
        /// </summary>
        private DateTime notAfter;

        /// <summary>
        /// The constructor for the SignatureDetails
        /// </summary>
        /// <param name="filePath">Path of the signed file</param>
        public SignatureDetails(string filePath)
        {
            // our file path is set for selected file
            this.filePath = filePath;
            // CreateFromSignedFile reads the Authenticode signer certificate. It throws when there
            // is none, so an instance always holds certificate data.
            X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            // Subject is the only field used when building the app list. The other fields are
            // copied for callers.
            subject = cert.Subject;
            issuer = cert.Issuer;
            notBefore = cert.NotBefore;
            notAfter = cert.NotAfter;
        }

        /// <summary>
        /// Gets the notbefore value 
        /// </summary>
        public DateTime NotBefore
        {
            get { return notBefore; }
        }

        /// <summary>
        /// Gets the notafter value
        /// </summary>
        public DateTime NotAfter
        {
            get { return notAfter; }
        }

        /// <summary>
        /// Gets the issuer, who signed the file
        /// </summary>
        public string Issuer
        {
            get { return issuer; }
        }

        /// <summary>
        /// Gets the subject of the signing certificate
        /// </summary>
        public string Subject
        {
            get { return subject; }
        }
        
        /// <summary>
        /// Path of the file
        /// </summary>
        public string Filename
        {
            get { return filePath; }
        }
        }
}
