using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.SSL
{
    public class SslCertificateManager {

        private static readonly ILog log = LogManager.GetLogger(typeof(SslCertificateManager));

        /// <summary>
        /// Null until a preparation succeeds and again after a failed one; CurrentThumbprint reads
        /// it.
        /// </summary>
        private static X509Certificate2 currentCertificate = null;

        public static bool prepareSslCertificate(string issuer, int port) {
            // https://groups.google.com/forum/#!topic/mozilla.dev.security.policy/d66j56QTxLk

            string appName = "QuaneVex OCC Connector";
            string certPw = "<certificate-password>";

            // ssl:
            // edit the ssl certificate of the node web server:
            // netsh http delete sslcert ipport=0.0.0.0:<PORT>
            // netsh http add sslcert ipport=0.0.0.0:<PORT> certhash=<THUMBPRINT> appid={<ANY_GUID>}
            //
            // get a list of available certificates via powershell: ls cert:\\LocalMachine\\Root

            X509Store certStoreLocalMachine = null;
            X509Store certStoreCertificateAuthority = null;
            X509Store certStoreMy = null;
            try {
                // Opened read-write because a newly created certificate is added to the Root store
                // at the end of creation.
                certStoreLocalMachine = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                certStoreLocalMachine.Open(OpenFlags.ReadWrite);

                // A reused certificate must pass the issuer search and have exactly this friendly
                // name; the first match is taken.
                List<X509Certificate2> foundCerts = findCertificates(StoreName.My, issuer, appName);
                if (foundCerts.Count <= 0) {
                    log.InfoFormat("store does not contain certificate for {0}. will create a new one.", issuer);

                    X509Certificate2 cert = SslCertificateFactory.CreateCert(issuer, appName, certPw);
                    if (cert == null) {
                        log.Error("creating SSL certificate failed");
                        return false;
                    }
                        
                    certStoreCertificateAuthority = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                    certStoreCertificateAuthority.Open(OpenFlags.ReadWrite);

                    certStoreMy = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    certStoreMy.Open(OpenFlags.ReadWrite);
                    
                    // The same certificate is added to the CertificateAuthority, My and Root
                    // stores of LocalMachine; the Root entry lets this machine trust the
                    // self-signed certificate.
                    certStoreCertificateAuthority.Add(cert);
                    certStoreMy.Add(cert);
                    certStoreLocalMachine.Add(cert);

                    currentCertificate = cert;
                    
                } else {
                    currentCertificate = foundCerts.First();
                }

                // Even a reused certificate is checked against the current binding, so a changed
                // port or a removed binding is registered again on each start.
                if (!isSslRegistered(port, currentCertificate.Thumbprint)) {
                    // register the certificate
                    bool reg = registerSsl(port, currentCertificate.Thumbprint);
                    if(!reg) {
                        // Clearing the certificate before returning makes the finally block remove
                        // the stored certificates and the binding.
                        currentCertificate = null;
                        return false;
                    }
                }

                log.InfoFormat("using ssl certificate {0}", currentCertificate.Thumbprint);

                return true;
            } catch (Exception e) {
                log.Error("can not create ssl certificate", e);
                currentCertificate = null;
                return false;
            } finally {
                // The stores are closed first; the cleanup below opens its own stores.
                if (certStoreLocalMachine != null) certStoreLocalMachine.Close();
                if (certStoreCertificateAuthority != null) certStoreCertificateAuthority.Close();
                if (certStoreMy != null) certStoreMy.Close();

                // Cleanup is keyed on currentCertificate being null, which both a failed
                // registration and the catch block ensure.
                if (currentCertificate == null) {
                    // clean up
                    removeCertificate(issuer, appName);
                    unregisterSsl(port);
                }                
            }            
        }

        private static void removeCertificate(string issuer, string friendlyName) {
            log.DebugFormat("will remove certificates for {0} / {1}", issuer, friendlyName);

            // Opens each StoreName value under LocalMachine read-write and removes the
            // certificates that findCertificates returns for this issuer and friendly name.
            foreach (var storeName in Enum.GetValues(typeof(StoreName)).Cast<StoreName>()) {
                X509Store certStore = null;
                try {
                    certStore = new X509Store(storeName, StoreLocation.LocalMachine);
                    certStore.Open(OpenFlags.ReadWrite);
                    List<X509Certificate2> foundCerts = findCertificates(storeName, issuer, friendlyName);
                    foreach (var foundCert in foundCerts) {
                        certStore.Remove(foundCert);
                    }
                } finally {
                    if (certStore != null) certStore.Close();
                }
            }
        }
        
        /// <summary>
        /// Matches on the FindByIssuerName search plus an exact FriendlyName; validOnly is false,
        /// so certificates that fail chain validation, such as self-signed ones, are still
        /// returned.
        /// </summary>
        private static List<X509Certificate2> findCertificates(StoreName storeName, string issuer, string friendlyName) {
            X509Store certStore = null;
            List<X509Certificate2> foundCerts = new List<X509Certificate2>();
            try {
                certStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                certStore.Open(OpenFlags.ReadWrite);
                foreach (X509Certificate2 cert in certStore.Certificates.Find(X509FindType.FindByIssuerName, issuer, false)) {
                    if (cert.FriendlyName == friendlyName) {
                        foundCerts.Add(cert);
                    }
                }                                
            } finally {
                if (certStore != null) certStore.Close();
            }
            return foundCerts;
        }
        
        private static bool unregisterSsl(int port) {
            string command = "/c netsh http delete sslcert ipport=0.0.0.0:" + port;
            log.DebugFormat("run command {0}", command);
            Process p = exec(getProcessStartInfo(command), false);
            // Standard output is read to the end before waiting, so a full output pipe cannot
            // block the child; ReadToEnd returns only once cmd closes its output, so the 3-second
            // wait mostly bounds the time after that.
            string cmdOut = p.StandardOutput.ReadToEnd();                        
            if (!p.WaitForExit(3000)) {
                log.ErrorFormat("unregister ssl process did not finish: {0}", cmdOut);                
                return false;
            }
            if (p.ExitCode != 0) {
                log.ErrorFormat("unregister ssl process failed: {0}", cmdOut);                                
                return false;
            }
            return true;
        }

        private static bool registerSsl(int port, string thumbprint) {
            // Any binding on the port is deleted first; its result is ignored, so registration
            // goes ahead whether or not a binding existed.
            unregisterSsl(port);
            // Each registration uses a new random appid.
            string appGuid = Guid.NewGuid().ToString();
            string command = "/c netsh http add sslcert ipport=0.0.0.0:" + port + " appid={" + appGuid + "} certhash=" + thumbprint;
            log.DebugFormat("run command {0}", command);
            Process p = exec(getProcessStartInfo(command), false);
            string cmdOut = p.StandardOutput.ReadToEnd();            
            if (!p.WaitForExit(3000)) {
                log.ErrorFormat("register ssl process did not finish: {0}", cmdOut);
                return false;
            }
            if (p.ExitCode != 0) {
                log.ErrorFormat("register ssl process failed: {0}", cmdOut);
                return false;
            }
            return true;
        }

        private static bool isSslRegistered(int port, string thumbprint) {
            // The thumbprint is not passed to netsh; instead the output is searched for it
            // case-insensitively, so an unbound port, or one bound to another certificate, gives
            // false.
            string command = "/c netsh http show sslcert ipport=0.0.0.0:" + port;
            log.DebugFormat("run command {0} for thumbprint {1}", command, thumbprint);
            Process p = exec(getProcessStartInfo(command), false);
            string cmdOut = p.StandardOutput.ReadToEnd();
            // A timeout counts as not registered, which makes the caller register the port again.
            if (!p.WaitForExit(3000)) {
                log.ErrorFormat("could not find out if ssl cert is registered due to timeout: {0}", cmdOut);
                return false;
            }

            return cmdOut.ToLower().Contains(thumbprint.ToLower());
        }
        
        public static string CurrentThumbprint {
            get {
                // Empty string when no certificate is prepared or after a failed preparation.
                if (currentCertificate != null) { return currentCertificate.Thumbprint; } else { return string.Empty; }
            }
        }

        /// <summary>
        /// Starts the process without waiting for it. On a start failure it retries once with the
        /// System32 working directory, and a failure on that retry is rethrown to the caller.
        /// </summary>
        private static Process exec(ProcessStartInfo StartInfo, bool shouldAddWorkingDirectory) {
            try {
                if (shouldAddWorkingDirectory) {
                    addWorkingDirectory(StartInfo);
                }
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo = StartInfo;
                p.Start();
                return p;
            } catch (Exception ex) {
                log.Error("could not start process", ex);
                
                if (shouldAddWorkingDirectory) {
                    log.Debug("bubble error");
                    throw ex;
                } else {
                    log.Debug("call process in working directory");
                    return exec(StartInfo, true);
                }                
            }
        }

        private static ProcessStartInfo getProcessStartInfo(string command) {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // UseShellExecute must be false for standard output to be redirected.
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.FileName = @"cmd.exe";
            // The command begins with /c, so cmd runs the netsh line and then exits.
            processStartInfo.Arguments = command;
            return processStartInfo;
        }

        private static void addWorkingDirectory(ProcessStartInfo pinfo) {
            // if the working directory for a process is set to a directory, which permanently can not be accessed by LOCAL_SYSTEM, &
            // the process is started as LOCAL_SYSTEM - eg. by a service running as LOCAL_SYSTEM
            // the system is started as in a '' temp directory - specifically: "C:\Windows\system32\config\systemprofile\AppData\Local\Temp"
            // the shell doesnt know 'APPDATA' or 'USERPROFILE' or any other var. Thus the IO classes throw exceptions.
            // so lets set a default working directory...
            pinfo.WorkingDirectory = @"C:\Windows\System32";
        }
    }
}
