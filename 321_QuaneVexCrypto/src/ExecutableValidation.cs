using Org.BouncyCastle.Utilities.Encoders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace QuaneVex.Crypto
{
    /// ExecutableValidation helps us verifying the signature of an executable file (.dll or .exe) against multiple or one thumbprints/signatures
    public static class ExecutableValidation
    {
        private static readonly string SE_THUMBPRINT = "3579cbd7b36d723ff9c95b6383cbb283970bcea1";

        /// <summary>
        /// We take an X509Certificate and compare its certificate "hash" (--> thumbprint) to a thumbprint
        /// </summary>
        /// <returns> Returns true if the two thumprints are the same</returns>
        public static bool isSameSignature(X509Certificate cert, string thumbprint) {
            try {
                return cert.GetCertHashString().ToLower().Equals(thumbprint.Trim().ToLower()); ;
            
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Returns true if the file has one of the given thumbprint
        /// </summary>
        /// <param name="filepath">Full path to executable file, which will be investigated</param>
        /// <param name="thumbprints">List of thumbprints/signature/hashes</param>
        /// <returns></returns>
        public static bool hasSignature(string filepath, string[] thumbprints) {           
            X509Certificate cert = loadFromFile(filepath);
            if (cert == null) {
                cert = parseFromFile(filepath);
            }                
            if(cert == null) { return false; }

            bool foundMatch = false;
            foreach (string thumbprint in thumbprints) {
                foundMatch = foundMatch || isSameSignature(cert, thumbprint);
            }

            return foundMatch;
        }
        
        /// Returns true if the file given by the filepath has our own signature/thumbprint
        /// or one of the given trusted thumbprints
        public static bool isSignedAndValidFile(string filepath, string[] validSignatures) {
            validSignatures = validSignatures.Append(SE_THUMBPRINT).ToArray();
            return hasSignature(filepath, validSignatures);
        }

        /// Helper function to read X509Certificate from PE Executable file (e.g. .dll)
        private static X509Certificate? loadFromFile(string filepath) {
            try {
                return X509Certificate.CreateFromSignedFile(filepath);

            } catch (Exception) {
                return null;

            }
        }

        /// Read the signature from a non compiled power shell script
        /// The signature is appended to the script after the "\n# SIG # Begin signature block\n"
        private static X509Certificate? parseFromFile(string filepath) {
            try {
                var lines = File.ReadAllLines(filepath);
                //parse script for the certificate
                string startSig = "# SIG # Begin signature block";
                string endSig = "# SIG # End signature block";
                string sigData = String.Empty;
                bool openedSigBlock = false;
                foreach(string s in lines) {
                    if (!openedSigBlock) {
                        if (s.Equals(startSig)) {
                            openedSigBlock=true;
                        }
                    } else {
                        if (s.Equals(endSig)) {
                            openedSigBlock = false;
                        } else {
                            sigData += s.Replace("#",String.Empty).Trim();
                        }
                    }
                }

                return new X509Certificate(Base64.Decode(sigData));

            } catch (Exception) {
                return null;
            }
        }
    }
}
