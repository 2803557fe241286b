using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.SSL
{
    public class SslCertificateFactory {
        public static X509Certificate2 CreateCert(string issuer, string friendlyName, string password) {
            // Lowercased so the CN, the DNS subject alternative name and the issuer
            // SslCertificateManager searches for share one spelling. Example: "HOST01" becomes
            // "host01".
            issuer = issuer.ToLower();
            return CreateSelfSignedCertificate(issuer, friendlyName, password);
        }

        /// <summary>
        /// Certificates are RSA 2048 signed with SHA-256. The serial is random in 1..long.MaxValue,
        /// so it stays positive and within 63 bits.
        /// </summary>
        private const string SignatureAlgorithm = "SHA256WithRSA";

        // http://stackoverflow.com/questions/10829289/how-to-use-bouncycastle-to-create-self-signed-certificate
        private static X509Certificate2 CreateSelfSignedCertificate(string subjectName, string friendlyName, string password) {

            // create an instance of bouncy castle x509 certificate generator
            X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();
            // create the secure random instance
            SecureRandom random = new SecureRandom(new CryptoApiRandomGenerator());

            // Example: "cn=host01". The same name is used as subject and as issuer, which makes
            // the certificate self-signed.
            var X509NameString = string.Format("cn={0}", subjectName);

            // create x509 name object from the certificate common name
            X509Name certificateName = new X509Name(X509NameString);

            // create a generic structure
            GeneralName generalName = new GeneralName(GeneralName.DnsName, subjectName);

            // reset
            certificateGenerator.Reset();

            // set the signature algorithm
            certificateGenerator.SetSignatureAlgorithm(SignatureAlgorithm);

            // generate a serial number from a big integer instance
            BigInteger serialNumber = BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random);

            // set the serial number
            certificateGenerator.SetSerialNumber(serialNumber);

            // set the certificate name
            certificateGenerator.SetSubjectDN(certificateName);

            // set the issuer name
            certificateGenerator.SetIssuerDN(certificateName);

            // create ans sequence of general names
            var sequence = new DerSequence(generalName);

            // add the certificate extensions
            certificateGenerator.AddExtension(X509Extensions.SubjectAlternativeName.Id, false, sequence);

            // https://groups.google.com/forum/#!msg/mozilla.dev.security.policy/hCST76JR4_s/aTz4gBuDAwAJ
            // https://groups.google.com/forum/#!msg/mozilla.dev.security.policy/YNqDjuL0GSI/z4cKyrUoAAAJ
            // https://groups.google.com/forum/#!topic/mozilla.dev.security.policy/d66j56QTxLk
            // https://groups.google.com/forum/#!msg/mozilla.dev.security.policy/kYsKbZW7heE/6pC-PYDmBQAJ

            // browsers no longer accept self signed certificates without subjectAlternativeName
            KeyUsage keyUsage = new KeyUsage(KeyUsage.DigitalSignature);
            // Non-critical key usage that allows digital signature only.
            certificateGenerator.AddExtension(X509Extensions.KeyUsage.Id, false, keyUsage);

            // Limits the certificate to TLS server authentication.
            ExtendedKeyUsage ext_key_usage = new ExtendedKeyUsage(new[] { KeyPurposeID.IdKPServerAuth });
            certificateGenerator.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, ext_key_usage);

            // set to be valid from yesterday and until thrity years from now
            certificateGenerator.SetNotBefore(DateTime.UtcNow.Date.AddDays(-1));
            // Valid from midnight UTC of the previous day until midnight UTC thirty years ahead.
            // Example: created on day D at 15:00 UTC, it is valid from D-1 00:00 to D+30 years
            // 00:00. The earlier start tolerates clients whose clock is behind.
            certificateGenerator.SetNotAfter(DateTime.UtcNow.Date.AddYears(30));

            // create the key generation parameters
            KeyGenerationParameters keyGenerationParameters = new KeyGenerationParameters(random, 2048);

            // create the rsa key pair generator instance
            RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();

            // initialize the key pair generator
            keyPairGenerator.Init(keyGenerationParameters);

            // generate a key pair
            AsymmetricCipherKeyPair asymmetricCipherKeyPair = keyPairGenerator.GenerateKeyPair();

            // set the certificate public key
            certificateGenerator.SetPublicKey(asymmetricCipherKeyPair.Public);

            AsymmetricKeyParameter privateKey = asymmetricCipherKeyPair.Private;

            // return an instance of bouncy castle x509 certificate
            Org.BouncyCastle.X509.X509Certificate bouncyCert = certificateGenerator.Generate(privateKey, random);

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            X509CertificateEntry x509CertEntry = new X509CertificateEntry(bouncyCert);

            // friendlyName is the alias for both the certificate and the key entry.
            // SslCertificateManager later matches certificates on FriendlyName.
            store.SetCertificateEntry(friendlyName, x509CertEntry);
            store.SetKeyEntry(friendlyName, new AsymmetricKeyEntry(asymmetricCipherKeyPair.Private), new X509CertificateEntry[] { x509CertEntry });

            // A PKCS#12 round trip gives an X509Certificate2 that carries the private key.
            // PersistKeySet with MachineKeySet keeps the key in the machine store once the
            // certificate is added to LocalMachine stores.
            using (MemoryStream buffer = new MemoryStream()) {
                // write the pkcs12 store in bytes
                store.Save(buffer, password.ToCharArray(), random);

                // convert the byte array into an x509 certificate
                return new X509Certificate2(buffer.ToArray(), password, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.MachineKeySet);
            }
        }

    }

}
