using QuaneVex.Crypto;
using System;

namespace QuaneVex.RemoteManagement
{
    /// <summary>
    /// Provides basic encryption
    /// </summary>
    class CryptoService
    {
        /// <summary>
        /// Process-wide instance; init must run before encrypt or decrypt.
        /// </summary>
        public static CryptoService Instance = new CryptoService();

        private Enigma enigma;
        private Enigma2 enigma2;

        private CryptoService() {}

        /// <summary>
        /// Init CryptoService with a secret key
        /// </summary>
        /// <param name="customerNumber">customer number</param>
        /// <param name="secretKey">Base64 encoded string</param>
        public void init(string customerNumber, string secretKey)
        {
            enigma = new Enigma(customerNumber, secretKey);
            enigma2 = new Enigma2(enigma);
        }

        /// <summary>
        /// Encrypt a given PLAIN text
        /// </summary>
        /// <param name="text">PLAIN text</param>
        /// <returns>Encrypted text by secret key</returns>
        public string encrypt(string text)
        {
            // Throws until init has been called.
            if (enigma2 == null)
                throw new MissingMemberException("call CryptoService.init before calling this function");

            // Text that is already encrypted is returned unchanged, so encrypt can be applied
            // twice with the same result.
            if (!enigma2.isEncrypted(text))
                return enigma2.encrypt(text);
            else
                return text;
        }

        /// <summary>
        /// Decrypt a given ENCRYPTED text
        /// </summary>
        /// <param name="text">ENCRYPTED text that was encrypted with the secret key</param>
        /// <returns>PLAIN text</returns>
        public string decrypt(string text)
        {
            if (enigma2 == null)
                throw new MissingMemberException("call CryptoService.init before calling this function");

            // Plain input passes through unchanged, so decrypt accepts both encrypted and plain
            // text.
            if (enigma2.isEncrypted(text))
                return enigma2.decrypt(text);
            else
                return text;
        }


    }
}
