using System;
using System.Security;
using QuaneVex.Utilities;

namespace QuaneVex.Powershell.Console.Encryption
{
    /// <summary>
    /// Class for handling encrypted AND decrypted strings. Every string which starts with ENC: is decrypted for you.
    /// </summary>
    class CryptoService
    {
        /// <summary>
        /// Both are null until init runs. enigma2 is built from enigma.
        /// </summary>
        private Enigma enigma;
        private Enigma2 enigma2;

        /// <summary>
        /// singleton instance of CryptoService
        /// </summary>
        public static readonly CryptoService Instance = new CryptoService();

        private CryptoService()
        {
        }

        /// <summary>
        /// Call this function before call any other function of CryptoService.
        /// If you don't call this function you get an exception!
        /// </summary>
        /// <param name="customerNumber"></param>
        /// <param name="secretKey"></param>
        public void init(string customerNumber, string secretKey)
        {
            enigma = new Enigma(customerNumber, secretKey);
            enigma2 = new Enigma2(enigma);
        }

        /// <summary>
        /// Text that enigma2 does not recognise as encrypted is returned unchanged, so plain values
        /// pass through.
        /// </summary>
        private string decrypt(string text)
        {
            if (enigma2 == null)
            {
                throw new InvalidOperationException("call CryptoService.init before calling this function");
            }

            if (enigma2.isEncrypted(text))
            {
                return enigma2.decrypt(text);
            }

            return text;
        }

        /// <summary>
        /// decrypt a encrypted password - will return a non encrypted password if you give it a non encrypted password.
        /// </summary>
        /// <param name="encryptedPassword"></param>
        /// <returns></returns>
        public SecureString decryptAndConvert(string encryptedPassword)
        {
            // Null or empty input returns an empty, writable SecureString even before init. Any
            // other input throws InvalidOperationException until init is called.
            if (string.IsNullOrEmpty(encryptedPassword))
            {
                return new SecureString();
            }

            var secure = new SecureString();
            var plain = decrypt(encryptedPassword);
            for (var i = 0; i < plain.Length; i++){
               var character = plain[i];
               secure.AppendChar(character);
            }

            // The returned string is read-only, so callers cannot append to or change it.
            secure.MakeReadOnly();
            return secure;
        }
    }
}
