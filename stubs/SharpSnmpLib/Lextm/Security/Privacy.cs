// Stands in for Lextm.SharpSnmpLib (a replacement written for this project): USM privacy (RFC 3414 DES-CBC, RFC 3826 AES-CFB128, AES-192/256 with key extension).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Lextm.SharpSnmpLib.Security
{
    public interface IPrivacyProvider
    {
        IAuthenticationProvider AuthenticationProvider { get; }
        /// <summary>Encrypts a scoped PDU; privacyParameters receives the salt to send.</summary>
        byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters);
        byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters);
    }

    /// <summary>No privacy (noAuthNoPriv or authNoPriv).</summary>
    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        public DefaultPrivacyProvider(IAuthenticationProvider auth) { AuthenticationProvider = auth ?? DefaultAuthenticationProvider.Instance; }
        public IAuthenticationProvider AuthenticationProvider { get; }
        public byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
        { privacyParameters = new byte[0]; return scopedPdu; }
        public byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters) => encrypted;
    }

    /// <summary>usmDESPrivProtocol: CBC-DES, key = first 8 bytes of the localised key, pre-IV = the next 8.</summary>
    public class DESPrivacyProvider : IPrivacyProvider
    {
        private static int _salt = new Random().Next();
        private readonly byte[] _phrase;
        private readonly bool _bouncyCastle;

        public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : this(phrase, auth, false) { }

        internal DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth, bool bouncyCastle)
        {
            _phrase = phrase.GetRaw();
            AuthenticationProvider = auth;
            _bouncyCastle = bouncyCastle;
        }

        /// <summary>DES is in System.Security.Cryptography on .NET Framework and Mono.</summary>
        public static bool IsSupported => true;
        public IAuthenticationProvider AuthenticationProvider { get; }

        public byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
        {
            privacyParameters = ToBigEndian(engineBoots).Concat(ToBigEndian(Interlocked.Increment(ref _salt))).ToArray();
            var padded = new byte[(scopedPdu.Length + 7) / 8 * 8];
            Array.Copy(scopedPdu, padded, scopedPdu.Length);
            return Crypt(true, padded, engineId, privacyParameters);
        }

        public byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters)
        {
            if (privacyParameters.Length != 8 || encrypted.Length % 8 != 0) throw new CryptographicException("invalid DES-encrypted data");
            return Crypt(false, encrypted, engineId, privacyParameters);
        }

        private byte[] Crypt(bool encrypt, byte[] data, byte[] engineId, byte[] salt)
        {
            var localized = AuthenticationProvider.PasswordToKey(_phrase, engineId);
            var key = localized.Take(8).ToArray();
            var iv = localized.Skip(8).Take(8).Select((b, i) => (byte)(b ^ salt[i])).ToArray();
            if (_bouncyCastle)
            {
                var cipher = CipherUtilities.GetCipher("DES/CBC/NoPadding");
                cipher.Init(encrypt, new ParametersWithIV(new DesParameters(key), iv));
                return cipher.DoFinal(data);
            }
            using (var des = DES.Create())
            {
                des.Mode = CipherMode.CBC;
                des.Padding = PaddingMode.None;
                using (var t = encrypt ? des.CreateEncryptor(key, iv) : des.CreateDecryptor(key, iv))
                    return t.TransformFinalBlock(data, 0, data.Length);
            }
        }

        internal static byte[] ToBigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }

    /// <summary>AES in CFB128 mode (RFC 3826); IV = engine boots, engine time and the 8-byte salt.</summary>
    public abstract class AESPrivacyProviderBase : IPrivacyProvider
    {
        private static long _salt = new Random().Next() * 65536L;
        private readonly byte[] _phrase;
        private readonly int _keyBytes;
        private readonly bool _bouncyCastle;

        internal AESPrivacyProviderBase(int keyBytes, OctetString phrase, IAuthenticationProvider auth, bool bouncyCastle)
        {
            _keyBytes = keyBytes;
            _phrase = phrase.GetRaw();
            AuthenticationProvider = auth;
            _bouncyCastle = bouncyCastle;
        }

        /// <summary>AES is in System.Security.Cryptography on .NET Framework and Mono (CFB is built on its ECB mode).</summary>
        public static bool IsSupported => true;
        public IAuthenticationProvider AuthenticationProvider { get; }

        public byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
        {
            long salt = Interlocked.Increment(ref _salt);
            privacyParameters = DESPrivacyProvider.ToBigEndian((int)(salt >> 32)).Concat(DESPrivacyProvider.ToBigEndian((int)salt)).ToArray();
            return Crypt(true, scopedPdu, engineId, engineBoots, engineTime, privacyParameters);
        }

        public byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters)
        {
            if (privacyParameters.Length != 8) throw new CryptographicException("invalid AES salt");
            return Crypt(false, encrypted, engineId, engineBoots, engineTime, privacyParameters);
        }

        /// <summary>The localised key, extended while too short by appending the hash of the key so far.</summary>
        private byte[] Key(byte[] engineId)
        {
            var key = AuthenticationProvider.PasswordToKey(_phrase, engineId);
            while (key.Length < _keyBytes)
            {
                var usm = (AuthenticationProvider as IUsmHashed)?.Usm ?? throw new NotSupportedException("key extension needs an authentication protocol");
                key = key.Concat(usm.Hash(key)).ToArray();
            }
            return key.Take(_keyBytes).ToArray();
        }

        private byte[] Crypt(bool encrypt, byte[] data, byte[] engineId, int boots, int time, byte[] salt)
        {
            var key = Key(engineId);
            var iv = DESPrivacyProvider.ToBigEndian(boots).Concat(DESPrivacyProvider.ToBigEndian(time)).Concat(salt).ToArray();
            if (_bouncyCastle)
            {
                var cipher = CipherUtilities.GetCipher("AES/CFB/NoPadding");
                cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(key), iv));
                return cipher.DoFinal(data);
            }
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (var ecb = aes.CreateEncryptor(key, null))
                {
                    var output = new byte[data.Length];
                    var feedback = iv;
                    var stream = new byte[16];
                    for (int offset = 0; offset < data.Length; offset += 16)
                    {
                        ecb.TransformBlock(feedback, 0, 16, stream, 0);
                        int n = Math.Min(16, data.Length - offset);
                        for (int i = 0; i < n; i++) output[offset + i] = (byte)(data[offset + i] ^ stream[i]);
                        feedback = (encrypt ? output : data).Skip(offset).Take(16).ToArray();
                    }
                    return output;
                }
            }
        }
    }

    public sealed class AESPrivacyProvider : AESPrivacyProviderBase
    {
        public AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(16, phrase, auth, false) { }
    }

    public sealed class AES192PrivacyProvider : AESPrivacyProviderBase
    {
        public AES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(24, phrase, auth, false) { }
    }

    public sealed class AES256PrivacyProvider : AESPrivacyProviderBase
    {
        public AES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(32, phrase, auth, false) { }
    }
}
