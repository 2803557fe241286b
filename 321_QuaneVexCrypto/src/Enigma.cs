/*
 * Encrypts strings with AES-128 (Rijndael with a 128-bit block) in CBC mode with PKCS7 padding and
 * returns Base64, and decrypt reverses it. The constructor derives the key from salt and password
 * with PBKDF2 (Rfc2898DeriveBytes, 1000 iterations), sets the IV from a hex string, and builds one
 * encryptor and one decryptor that later calls reuse. decrypt splits its Base64 input into
 * 1024-character pieces, decodes each, joins the bytes, then decrypts them in one final-block
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace QuaneVex.Crypto
{
    /// <summary>
    /// Symmetric encryption/decryption of strings
    /// </summary>
    public class Enigma {

        private RijndaelManaged cipher;
        private ICryptoTransform encryptor;
        private ICryptoTransform decryptor;
        private byte[] key;

        /// <summary>
        /// Drives both KeySize and the number of derived key bytes: 128 / 8 = 16.
        /// </summary>
        private int keyLengthInBits = 128;
        private string iV = "12D723DFAE902390543F8AEE3423478E";
        
        /// <summary>
        /// Constructor. The key length in Bits is assumed to be 128.
        /// </summary>
        /// <param name="salt">The salt used to encrypt/decrypt</param>
        /// <param name="password">The password used to encrypt/decrypt</param>
        public Enigma(string salt, string password) {
            init(salt, password);
        }

        private void init(string salt, string password) {
            cipher = new RijndaelManaged();
            cipher.KeySize = keyLengthInBits;
            cipher.BlockSize = 128;
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.PKCS7;

            // The 32 hex digits become 16 bytes, the length CBC needs for an IV with a 128-bit
            // block.
            cipher.IV = HexStringToByteArray(iV);

            key = generateKey(salt, password);
            cipher.Key = key;

            // Both transforms are created after Key and IV are set, so they use those values.
            encryptor = cipher.CreateEncryptor();
            decryptor = cipher.CreateDecryptor();
        }

        public string encrypt(string text) {
            return Convert.ToBase64String(encryptString(text));
        }

        private IEnumerable<String> chunkString(string str, int maxLength) {
            for (int i = 0; i < str.Length; i += maxLength)
                yield return str.Substring(i, Math.Min(maxLength, str.Length - i));
        }

        public string decrypt(string text) {
            // Null or empty input comes back unchanged, while encrypt("") still yields one 16-byte
            // padding block.
            if (string.IsNullOrEmpty(text)) {
                return text;
            }
            // 1024 is a multiple of 4, so each piece decodes on its own; a 2048-character string
            // gives two 768-byte arrays joined into 1536 bytes.
            var chunks = chunkString(text,1024);
            byte[] bytes = null;
            foreach (var chunk in chunks) {
                byte[] rawChunk = Convert.FromBase64String(chunk);
                if (bytes == null) {
                    bytes = rawChunk;
                } else {
                    /* Create a new array to put data in */
                    byte[] data = new byte[bytes.Length + rawChunk.Length];

                    /* Copy both the arrays into new one */
                    System.Buffer.BlockCopy(bytes, 0, data, 0, bytes.Length);
                    System.Buffer.BlockCopy(rawChunk, 0, data, bytes.Length, rawChunk.Length);
                    bytes = data;
                }
            }

            
            byte[] text1nDecrypted = decryptString(bytes);
            return Encoding.UTF8.GetString(text1nDecrypted);
        }

        private byte[] encryptString(string text) {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Pads and encrypts everything in one call, e.g. 20 UTF-8 bytes become 32 cipher
            // bytes.
            return encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
        }

        private byte[] decryptString(byte[] text) {
            return decryptor.TransformFinalBlock(text, 0, text.Length);
        }

        private byte[] generateKey(string salt, string password) {
            byte[] bytes = Encoding.ASCII.GetBytes(salt);
            // Rfc2898DeriveBytes throws if the salt is shorter than 8 bytes, and ASCII encoding
            // turns non-ASCII salt characters into '?'.
            var key = new Rfc2898DeriveBytes(password, bytes, 1000);
            return key.GetBytes(keyLengthInBits / 8);
        }

        private string StringToHexString(string s) {
            System.Text.Encoding enc = System.Text.Encoding.UTF8;
            return ByteArrayToHexString(enc.GetBytes(s));
        }

        private string ByteArrayToHexString(byte[] b) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int i;
            for (i = 0; i < b.Length; ++i)
                sb.Append(String.Format("{0:X2}", b[i]));
            // Each byte becomes two hex digits, e.g. 10 gives "0A".
            return sb.ToString().ToUpper();
        }

        private byte[] HexStringToByteArray(String s) {
            // Expects an even length; with an odd length the last Substring runs past the end and
            // throws.
            int NoOfBytes = s.Length / 2;
            byte[] buffer = new byte[NoOfBytes];
            for (int i = 0; i < s.Length; i += 2)
                buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            return buffer;
        }

    }
}
