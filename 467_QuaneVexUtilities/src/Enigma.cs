/*
 * Encrypts and decrypts strings with AES-128 in CBC mode with PKCS7 padding and exchanges the
 * ciphertext as Base64. The constructor derives the key from salt and password with
 * Rfc2898DeriveBytes (PBKDF2, 1000 iterations) and creates one encryptor and one decryptor, which
 * every later encrypt and decrypt call reuses. Text is UTF-8 encoded before encryption and decoded
 * after decryption. decrypt splits its Base64 input into 1024-character pieces, decodes each
 * piece, joins the bytes and decrypts them in one final call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using log4net;

namespace QuaneVex.Utilities {
    public class Enigma {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Enigma));

        private RijndaelManaged cipher;
        private ICryptoTransform encryptor;
        private ICryptoTransform decryptor;
        private byte[] key;

        /// <summary>
        /// Die Schluessellaenge in Bit.
        /// </summary>
		private int keyLengthInBits = 128;

        /// <summary>
        /// Der InitialisierungsVector (16Bytes) als 32stelliger HEX-String
        /// </summary>
        private string iV = "12D723DFAE902390543F8AEE3423478E";


        /// <summary>
        /// The transforms are created last because CreateEncryptor and CreateDecryptor take the key
        /// and IV the cipher holds at that moment. Later changes to cipher would not reach them.
        /// </summary>
        public Enigma(string salt, string password) {
            cipher = new RijndaelManaged();
            cipher.KeySize = keyLengthInBits;
            cipher.BlockSize = 128;
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.PKCS7;
            // The hex string has 32 characters, so HexStringToByteArray returns the 16 bytes that
            // a 128-bit block needs.
            cipher.IV = HexStringToByteArray(iV);  //Der InitialisierungsVector besteht aus 16ByteArray, Angegeben als HexString
            key = generateKey(salt, password);
            cipher.Key = key; // Key als ByteArray setzen bzw. generieren
            encryptor = cipher.CreateEncryptor();
            decryptor = cipher.CreateDecryptor();
        }

        /// <summary>
        /// Verschluesselt den gegebenen String anhand des Schluessels und InitialisierungsVektoren mit Algorithmus AES.
        /// </summary>
        public string encrypt(string text) {
            // A 5-byte UTF-8 text pads to one 16-byte block, which gives 24 Base64 characters. An
            // empty string also gives one full padding block.
            return Convert.ToBase64String(encryptString(text));
        }

        /// <summary>
        /// Lazily yields consecutive pieces of at most maxLength characters, and the last piece
        /// holds whatever remains. Example: a length of 2500 with maxLength 1024 yields 1024, 1024
        /// and 452 characters. A length of exactly 1024 yields one piece, because the &gt;= test
        /// catches it.
        /// </summary>
        private IEnumerable<string> chunkString(string str, int maxLength) {
            int i = 0;
            while(true) {
                if(i + maxLength >= str.Length) {
                    yield return str.Substring(i);
                    yield break;
                }
                yield return str.Substring(i, maxLength);
                i += maxLength;
            }
        }

        /// <summary>
        /// Entschluesselt den gegebenen String anhand des Schluessels und InitialisierungsVektoren mit Algorithmus AES.
        /// </summary>
        public string decrypt(string text) {
            // Null or empty input comes back unchanged and is never decrypted, so null stays null
            // and "" stays "".
            if(string.IsNullOrEmpty(text)) {
                log4.Debug("decrypt text is empty");
                return text;
            }

            // 1024 is a multiple of 4, so every piece except possibly the last is a whole number
            // of Base64 groups and decodes on its own.
            IEnumerable<string> chunks = chunkString(text, 1024);
            byte[] outputBytes = null;
            foreach(string chunk in chunks) {
                byte[] chunkBytes = Convert.FromBase64String(chunk);
                if(outputBytes == null) {
                    outputBytes = chunkBytes;
                } else {
                    // Each round allocates a new array and copies both parts into it, so the
                    // result equals decoding the whole string at once.
                    byte[] temp = new byte[outputBytes.Length + chunkBytes.Length];
                    System.Buffer.BlockCopy(outputBytes, 0, temp, 0, outputBytes.Length);
                    System.Buffer.BlockCopy(chunkBytes, 0, temp, outputBytes.Length, chunkBytes.Length);
                    outputBytes = temp;
                }
            }
            // A CryptographicException from the decryptor, for example on invalid padding, is not
            // caught and reaches the caller.
            byte[] decrypted = decryptString(outputBytes);
            string result = Encoding.UTF8.GetString(decrypted);

            return result;
        }

        private byte[] encryptString(string text) {
            byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(text);

            // TransformFinalBlock encrypts the whole input in one call and appends the PKCS7
            // padding.
            var encryptedBytes = encryptor.TransformFinalBlock(plainTextBytes, 0, plainTextBytes.Length);
            return encryptedBytes;
        }

        private byte[] decryptString(byte[] text) {
            var plainBytes = decryptor.TransformFinalBlock(text, 0, text.Length);
            return plainBytes;
        }

        /// <summary>
        /// Generierung des AES-Keys aus einem Password
        /// </summary>
        private byte[] generateKey(string salt, string password) {
            // Encoding.ASCII turns non-ASCII characters into '?', so such salts derive the same
            // key as the version with question marks.
            byte[] saltBytes = Encoding.ASCII.GetBytes(salt);
            var generator = new Rfc2898DeriveBytes(password, saltBytes, 1000);
            // keyLengthInBits / 8 = 16 bytes for the 128-bit key.
            return generator.GetBytes(keyLengthInBits / 8);
        }



        /// <summary>
        /// Hilfsmethode, um eine Zeichenkette in eine HEX-Zeichenkette zu konvertieren.
        /// </summary>
        private string StringToHexString(string s) {
            // Example: "A" becomes the UTF-8 byte 0x41 and so the string "41".
            return ByteArrayToHexString(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Hilfsmethode, um ein BYTE[] in eine HEX-Zeichenkette zu konvertieren.
        /// </summary>
        private string ByteArrayToHexString(byte[] b) {
            StringBuilder hex = new StringBuilder();
            // Konvertierung in HEX
            for(int i = 0; i < b.Length; i++) {
                // {0:X2} writes each byte as two uppercase hex digits, so 10 becomes "0A".
                hex.Append(String.Format("{0:X2}", b[i]));
            }
            return hex.ToString().ToUpper();
        }


        /// <summary>
        /// Reads two characters at a time as one base-16 byte, so "0AFF" gives {10, 255}. An
        /// odd-length string throws at its last Substring.
        /// </summary>
        private byte[] HexStringToByteArray(string s) {
            byte[] b = new byte[s.Length / 2];
            for(int i = 0; i < s.Length; i += 2) {
                b[i / 2] = (byte)Convert.ToInt32(s.Substring(i, 2), 16);
            }
            return b;
        }
    }

}
