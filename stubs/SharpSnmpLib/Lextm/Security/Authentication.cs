// Stands in for Lextm.SharpSnmpLib (a replacement written for this project): USM authentication (RFC 3414, RFC 7860).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security
{
    public interface IAuthenticationProvider
    {
        /// <summary>Length of msgAuthenticationParameters (0 when the message is not authenticated).</summary>
        int DigestLength { get; }
        /// <summary>Password to key and key localisation for the given engine (RFC 3414 A.2).</summary>
        byte[] PasswordToKey(byte[] password, byte[] engineId);
        /// <summary>The truncated HMAC of a whole message whose digest field holds zeros.</summary>
        byte[] ComputeHash(byte[] message, byte[] engineId);
    }

    /// <summary>No authentication (noAuthNoPriv).</summary>
    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        private DefaultAuthenticationProvider() { }
        public static DefaultAuthenticationProvider Instance { get; } = new DefaultAuthenticationProvider();
        public int DigestLength => 0;
        public byte[] PasswordToKey(byte[] password, byte[] engineId) => new byte[0];
        public byte[] ComputeHash(byte[] message, byte[] engineId) => new byte[0];
    }

    public sealed class MD5AuthenticationProvider : IAuthenticationProvider, IUsmHashed
    {
        private readonly UsmHash _hash;
        UsmHash IUsmHashed.Usm => _hash;
        public MD5AuthenticationProvider(OctetString phrase) { _hash = new UsmHash(phrase, MD5.Create, k => new HMACMD5(k), 12); }
        public int DigestLength => _hash.DigestLength;
        public byte[] PasswordToKey(byte[] password, byte[] engineId) => _hash.PasswordToKey(password, engineId);
        public byte[] ComputeHash(byte[] message, byte[] engineId) => _hash.ComputeHash(message, engineId);
    }

    public sealed class SHA1AuthenticationProvider : IAuthenticationProvider, IUsmHashed
    {
        private readonly UsmHash _hash;
        UsmHash IUsmHashed.Usm => _hash;
        public SHA1AuthenticationProvider(OctetString phrase) { _hash = new UsmHash(phrase, SHA1.Create, k => new HMACSHA1(k), 12); }
        public int DigestLength => _hash.DigestLength;
        public byte[] PasswordToKey(byte[] password, byte[] engineId) => _hash.PasswordToKey(password, engineId);
        public byte[] ComputeHash(byte[] message, byte[] engineId) => _hash.ComputeHash(message, engineId);
    }

    /// <summary>usmHMAC192SHA256AuthProtocol (RFC 7860).</summary>
    public sealed class SHA256AuthenticationProvider : IAuthenticationProvider, IUsmHashed
    {
        private readonly UsmHash _hash;
        UsmHash IUsmHashed.Usm => _hash;
        public SHA256AuthenticationProvider(OctetString phrase) { _hash = new UsmHash(phrase, SHA256.Create, k => new HMACSHA256(k), 24); }
        public int DigestLength => _hash.DigestLength;
        public byte[] PasswordToKey(byte[] password, byte[] engineId) => _hash.PasswordToKey(password, engineId);
        public byte[] ComputeHash(byte[] message, byte[] engineId) => _hash.ComputeHash(message, engineId);
    }

    internal interface IUsmHashed { UsmHash Usm { get; } }

    /// <summary>Key derivation and HMAC shared by the authentication providers; localised keys are cached per engine.</summary>
    internal sealed class UsmHash
    {
        private readonly byte[] _phrase;
        private readonly Func<HashAlgorithm> _create;
        private readonly Func<byte[], HMAC> _hmac;
        private readonly Dictionary<string, byte[]> _cache = new Dictionary<string, byte[]>();
        public readonly int DigestLength;

        public UsmHash(OctetString phrase, Func<HashAlgorithm> create, Func<byte[], HMAC> hmac, int digestLength)
        {
            _phrase = phrase.GetRaw();
            _create = create;
            _hmac = hmac;
            DigestLength = digestLength;
        }

        public byte[] PasswordToKey(byte[] password, byte[] engineId)
        {
            var cacheKey = Convert.ToBase64String(password) + "|" + Convert.ToBase64String(engineId);
            lock (_cache)
            {
                if (_cache.TryGetValue(cacheKey, out var cached)) return cached;
                if (password.Length == 0) throw new ArgumentException("empty pass phrase");
                byte[] ku;
                using (var h = _create())
                {
                    var block = new byte[64];
                    int index = 0;
                    for (int count = 0; count < 1048576; count += 64)
                    {
                        for (int i = 0; i < 64; i++) block[i] = password[index++ % password.Length];
                        h.TransformBlock(block, 0, 64, null, 0);
                    }
                    h.TransformFinalBlock(block, 0, 0);
                    ku = h.Hash;
                }
                byte[] kul;
                using (var h = _create()) kul = h.ComputeHash(ku.Concat(engineId).Concat(ku).ToArray());
                _cache[cacheKey] = kul;
                return kul;
            }
        }

        /// <summary>Hashes data with the provider's hash algorithm (used to extend privacy keys).</summary>
        public byte[] Hash(byte[] data) { using (var h = _create()) return h.ComputeHash(data); }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            using (var hmac = _hmac(PasswordToKey(_phrase, engineId)))
                return hmac.ComputeHash(message).Take(DigestLength).ToArray();
        }
    }
}
