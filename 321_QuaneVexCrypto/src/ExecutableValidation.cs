using Org.BouncyCastle.Utilities.Encoders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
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
                if (!hasValidEmbeddedSignature(filepath)) { return null; }
                return X509Certificate.CreateFromSignedFile(filepath);

            } catch (Exception) {
                return null;

            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustFileInfo {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        private const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

        /// Verifies the embedded signature of the file against its content
        private static bool hasValidEmbeddedSignature(string filepath) {
            IntPtr path = IntPtr.Zero;
            IntPtr fileInfo = IntPtr.Zero;
            try {
                path = Marshal.StringToHGlobalUni(filepath);
                var info = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
                fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
                Marshal.StructureToPtr(info, fileInfo, false);
                var data = new WinTrustData {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = 2, // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = fileInfo,
                    dwStateAction = 0 // WTD_STATEACTION_IGNORE
                };
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                // A self-signed certificate is trusted through the thumbprint the caller compares;
                // an altered file or a broken signature still fails.
                return result == 0 || result == CERT_E_UNTRUSTEDROOT;
            } catch (Exception) {
                return false;
            } finally {
                if (fileInfo != IntPtr.Zero) { Marshal.FreeHGlobal(fileInfo); }
                if (path != IntPtr.Zero) { Marshal.FreeHGlobal(path); }
            }
        }

        /// Read the signature from a non compiled power shell script
        /// The signature is appended to the script after the "\n# SIG # Begin signature block\n"
        private static X509Certificate? parseFromFile(string filepath) {
            try {
                if (!hasValidEmbeddedSignature(filepath)) { return null; }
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
