// Stands in for Lextm.SharpSnmpLib (a replacement written for this project): the Samples.BouncyCastle privacy
// providers, with the ciphers from Portable.BouncyCastle.
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Security;

namespace Samples.BouncyCastle
{
    public sealed class BouncyCastleDESPrivacyProvider : DESPrivacyProvider
    {
        public BouncyCastleDESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth, true) { }
    }

    public sealed class BouncyCastleAESPrivacyProvider : AESPrivacyProviderBase
    {
        public BouncyCastleAESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(16, phrase, auth, true) { }
    }

    public sealed class BouncyCastleAES192PrivacyProvider : AESPrivacyProviderBase
    {
        public BouncyCastleAES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(24, phrase, auth, true) { }
    }

    public sealed class BouncyCastleAES256PrivacyProvider : AESPrivacyProviderBase
    {
        public BouncyCastleAES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(32, phrase, auth, true) { }
    }
}
