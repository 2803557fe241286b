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
        /// <summary>
        /// This thumbprint is added to every list passed to isSignedAndValidFile.
        /// </summary>
        private static readonly string SE_THUMBPRINT = "3579cbd7b36d723ff9c95b6383cbb283970bcea1";

        /// <summary>
        /// We take an X509Certificate and compare its certificate "hash" (--> thumbprint) to a thumbprint
        /// </summary>
        /// <returns> Returns true if the two thumprints are the same</returns>
        public static bool isSameSignature(X509Certificate cert, string thumbprint) {
            try {
                // Case and whitespace around the given thumbprint are ignored. A null certificate
                // or thumbprint throws and yields false.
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
            // The Authenticode check runs before any certificate is read. The certificate then
            // comes from the PE signature first and from a script signature block second.
            if (!hasValidEmbeddedSignature(filepath)) { return false; }
            X509Certificate cert = loadFromFile(filepath);
            if (cert == null) {
                cert = parseFromFile(filepath);
            }                
            if(cert == null) { return false; }

            bool foundMatch = false;
            foreach (string thumbprint in thumbprints) {
                // Once a match is found, the remaining thumbprints are no longer compared. An
                // empty array yields false.
                foundMatch = foundMatch || isSameSignature(cert, thumbprint);
            }

            return foundMatch;
        }
        
        /// Returns true if the file given by the filepath has our own signature/thumbprint
        /// or one of the given trusted thumbprints
        public static bool isSignedAndValidFile(string filepath, string[] validSignatures) {
            // Append builds a new sequence, so the caller's array is left unchanged. A null array
            // throws here.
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

        /// <summary>
        /// The HRESULT is above 0x7FFFFFFF, so both it and the result are cast to int unchecked
        /// before comparing.
        /// </summary>
        private const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);

        /// Verifies the embedded signature of the file against its content
        private static bool hasValidEmbeddedSignature(string filepath) {
            try {
                // Revocation isn't checked, so the result does not depend on reaching revocation
                // servers.
                int result = unchecked((int)VerifyFileTrust(filepath, WTD_REVOKE_NONE));
                // A self-signed certificate is trusted through the thumbprint the caller compares;
                // an altered file or a broken signature still fails.
                return result == 0 || result == CERT_E_UNTRUSTEDROOT;
            } catch (Exception) {
                return false;
            }
        }

        #region Authenticode verification (native)

        /// <summary>
        /// Both structs must match the native layout field by field and in order. cbStruct tells
        /// wintrust which size was passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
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

        private const uint WTD_UI_NONE = 2;
        public const uint WTD_REVOKE_NONE = 0;
        public const uint WTD_REVOKE_WHOLECHAIN = 1;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        // Generic Verify action ID: {00AAC56B-CD44-11d0-8CC2-00C04FC295EE}
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            IntPtr pWVTData);

        /// <summary>
        /// Runs the generic verify action of WinVerifyTrust on the file's Authenticode signature with
        /// the given revocation checks and returns its result, 0 for a valid, trusted signature.
        /// Throws where wintrust.dll can't be called.
        /// </summary>
        public static uint VerifyFileTrust(string filePath, uint revocationChecks)
        {
            var actionId = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

            IntPtr pFilePath = IntPtr.Zero;
            IntPtr pData = IntPtr.Zero;
            IntPtr pInfo = IntPtr.Zero;
            bool needsClose = false;

            try
            {
                // The path is copied to unmanaged memory and must outlive the WinVerifyTrust call;
                // it is freed in finally.
                pFilePath = Marshal.StringToCoTaskMemUni(filePath);

                var fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = pFilePath,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };

                pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>(fileInfo));
                // false, because the freshly allocated block holds no earlier structure to free.
                Marshal.StructureToPtr(fileInfo, pInfo, false);

                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = revocationChecks,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pInfo,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = 0,
                    dwUIContext = 0,
                    pSignatureSettings = IntPtr.Zero
                };

                pData = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>(data));
                Marshal.StructureToPtr(data, pData, false);

                // With no window handle and WTD_UI_NONE, no dialog is shown.
                uint result = WinVerifyTrust(IntPtr.Zero, actionId, pData);
                // Set only after WinVerifyTrust returns, so the close call happens only when the
                // verify action was actually made.
                needsClose = true;
                return result;
            }
            finally
            {
                // The close action runs only after a completed verify, because it frees the state
                // that verify allocated.
                if (needsClose && pData != IntPtr.Zero)
                {
                    try
                    {
                        var finalData = new WINTRUST_DATA();
                        // The state handle that verify wrote back into unmanaged memory is read
                        // again so the close action frees that same state.
                        finalData = (WINTRUST_DATA)Marshal.PtrToStructure(pData, typeof(WINTRUST_DATA));
                        finalData.dwStateAction = WTD_STATEACTION_CLOSE;
                        Marshal.StructureToPtr(finalData, pData, false);
                        // Errors from the close call are swallowed so the verify result is still
                        // returned and the memory below is still freed.
                        WinVerifyTrust(IntPtr.Zero, actionId, pData);
                    }
                    catch { }
                }
                // All three blocks are freed on every path, including when the verify call throws.
                if (pFilePath != IntPtr.Zero) Marshal.FreeCoTaskMem(pFilePath);
                if (pInfo != IntPtr.Zero) Marshal.FreeHGlobal(pInfo);
                if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
            }
        }

        #endregion

        /// Read the signature from a non compiled power shell script
        /// The signature is appended to the script after the "\n# SIG # Begin signature block\n"
        private static X509Certificate? parseFromFile(string filepath) {
            try {
                // Lines between the begin and end markers are joined into one Base64 string.
                // Markers must match whole lines exactly, and several blocks are concatenated. Any
                // failure returns null.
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
                            // Every '#' is removed, not only the leading one, which leaves the
                            // Base64 data intact since '#' is not a Base64 character.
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
