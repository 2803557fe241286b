// Stand-in for a host program: part of the central server stand-in (stubs/CentralServer), not of the product.
// The server side of the client's Enigma scheme (467_QuaneVexUtilities/src/Enigma.cs): AES-128-CBC with PKCS7,
// IV 12D723DFAE902390543F8AEE3423478E, key = PBKDF2-HMAC-SHA1(password = secretKey, salt = ASCII(customer), 1000, 16 bytes).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuaneVex.Stubs.CentralServer
{
    public sealed class SecretCipher
    {
        private static readonly byte[] IV = Convert.FromHexString("12D723DFAE902390543F8AEE3423478E");
        private readonly byte[] key;

        public SecretCipher(string customer, string secretKey)
        {
            key = Rfc2898DeriveBytes.Pbkdf2(secretKey, Encoding.ASCII.GetBytes(customer), 1000, HashAlgorithmName.SHA1, 16);
        }

        public string Decrypt(string base64)
        {
            // Enigma.decrypt decodes the text in chunks of 1024 characters and joins the bytes.
            var cipherBytes = new MemoryStream();
            for (int i = 0; i < base64.Length; i += 1024)
            {
                byte[] part = Convert.FromBase64String(base64.Substring(i, Math.Min(1024, base64.Length - i)));
                cipherBytes.Write(part, 0, part.Length);
            }
            using Aes aes = Create();
            return Encoding.UTF8.GetString(aes.DecryptCbc(cipherBytes.ToArray(), IV, PaddingMode.PKCS7));
        }

        private Aes Create()
        {
            Aes aes = Aes.Create();
            aes.Key = key;
            return aes;
        }
    }
}
