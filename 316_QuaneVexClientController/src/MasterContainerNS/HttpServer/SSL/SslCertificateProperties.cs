/*
 * A settable holder for certificate attributes: key exportability, key length in bits,
 * distinguished name and validity window, with no logic of its own.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.SSL
{
    public class SslCertificateProperties
    {
        public bool IsPrivateKeyExportable { get; set; }
        public int KeyBitLength { get; set; }
        public X500DistinguishedName Name { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
    }
}
