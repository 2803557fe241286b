using System;

namespace QuaneVex.Utilities.Crypto {
    /// <summary>
    /// The container's keys in one place, set once the customer's settings are known: the
    /// customer's Enigma, the shared Enigma and the RSA Enigma2 for values from the server.
    /// </summary>
    public class CryptoService {
        public static readonly CryptoService Instance = new CryptoService();

        private Enigma enigma;
        private Enigma2 tripleEnigma;
        private EnigmaShared staticEnigma;

        private CryptoService() { }

        public void init(Enigma enigma, Enigma2 tripleEnigma, EnigmaShared staticEnigma) {
            this.enigma = enigma;
            this.tripleEnigma = tripleEnigma;
            this.staticEnigma = staticEnigma;
        }

        /// <summary>
        /// A text flagged as RSA-encrypted goes to Enigma2; any other to the shared Enigma when
        /// useShared is set, else to the customer's. Before init there is no key and it throws.
        /// </summary>
        public string decrypt(string text, bool useShared) {
            if (enigma == null) {
                throw new InvalidOperationException("CryptoService is not initialized");
            }
            if (tripleEnigma != null && tripleEnigma.isEncrypted(text)) {
                return tripleEnigma.decrypt(text);
            }
            return useShared ? staticEnigma.decrypt(text) : enigma.decrypt(text);
        }
    }
}
