using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using QuaneVex.Paths;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace QuaneVex.Utilities
{
    /// <summary>
    /// Holds an RSA key pair kept in the file private.keys, optionally encrypted with Enigma. The
    /// constructor never throws, and a failed setup leaves the ciphers null so encrypt and decrypt
    /// pass text through unchanged.
    /// </summary>
    public class Enigma2
    {
        private const string FILENAME = "private.keys";

        /// Enigma is used to further encrypt the private keys
        private Enigma enigma;

        private IAsymmetricBlockCipher encCipher;
        private IAsymmetricBlockCipher decCipher;

        /// Enables checking if a text has been encrypted
        public static readonly string FLAG = "==PK|";
        
        /// The public key as PEM string
        private string publicKeyString;

        /// <summary>
        /// Constructor: Loads and decrypts keys or creates new ones and saves them
        /// </summary>
        public Enigma2() : this(null) { }

        public Enigma2(Enigma enigma) {
            this.enigma = enigma;
            try {
                AsymmetricCipherKeyPair keys = null;
                // The file is only created when absent. The keys are then always read back from
                // the file, so a freshly created pair goes through the same load path as an
                // existing one.
                if (!hasKeys()) {
                    createKeys();
                }

                keys = readKeys();
                publicKeyString = getPublicKeyString(keys);

                
                RsaKeyParameters privateKey = (RsaKeyParameters)keys.Private;
                RsaKeyParameters publicKey = (RsaKeyParameters)keys.Public;

                decCipher = new Pkcs1Encoding(new RsaEngine());
                encCipher = new Pkcs1Encoding(new RsaEngine());

                encCipher.Init(true, publicKey);
                decCipher.Init(false, privateKey);
            }catch(Exception) {
                // Reached for example when the file can't be read or was written with another
                // Enigma salt and password. PublicKey is then empty.
                publicKeyString = string.Empty;
            }
        }

        /// <summary>
        /// Encrypts a given string with the loaded public key (not further encrypted by enigma)
        /// </summary>
        /// <param name="text">String to encrypt</param>
        public string encrypt(string text) {
            if (encCipher == null) { 
                return text;
            }
            // The FLAG prefix lets isEncrypted recognise this output. With a 1024-bit key and
            // PKCS#1 padding, one block takes at most 128 - 11 = 117 bytes of UTF-8 input, and
            // longer text throws.
            return FLAG + Convert.ToBase64String(encryptString(text));
        }

        private byte[] encryptString(string text) {
            var bytes = Encoding.UTF8.GetBytes(text);
            return encCipher.ProcessBlock(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Decrypts a given string with the loaded private key
        /// </summary>
        /// <param name="text">String to decrypt</param>
        public string decrypt(string text) {
            if(decCipher == null) {
                return text;
            }
            // Base64 has no '|', so the flag can't occur inside the payload. Text without the flag
            // is still decoded as Base64.
            text = text.Replace(FLAG, "");
            var bytes = decryptString(text);
            
            return Encoding.UTF8.GetString(bytes);
        }

        private byte[] decryptString(string text) {
            var bytes = Convert.FromBase64String(text);
            return decCipher.ProcessBlock(bytes, 0, bytes.Length);
        }


        /// <summary>
        /// To check if a given text is encrypted
        /// </summary>
        /// <param name="text">String to check</param>
        public bool isEncrypted(string text) {
            // Null or empty text counts as encrypted, so callers leave it as it is.
            if (string.IsNullOrEmpty(text)) { 
                return true;
            }

            return text.StartsWith(FLAG);
        }

        private bool hasKeys() {
            return File.Exists(FullPath);
        }

        /// <summary>
        /// Extracts the public key of the asymmetric algorithm keypair as PEM string, for inclusion
        /// in the messages sent to the server
        /// </summary>
        /// <param name="keys">Such a keypair</param>
        private string getPublicKeyString(AsymmetricCipherKeyPair keys) {
            StringWriter str = new StringWriter();
            PemWriter pemWriter = new PemWriter(str);
            pemWriter.WriteObject(keys.Public);
            pemWriter.Writer.Flush();
            return str.ToString();
        }

        /// <summary>
        /// Reads and decrypts the asymmetric algorithm key pair from a PEM file
        /// </summary>
        private AsymmetricCipherKeyPair readKeys() {
            string base64KeyText = File.ReadAllText(FullPath);
            if(enigma != null) {
                base64KeyText = enigma.decrypt(base64KeyText);
            }
            // The first PEM object in the file must be the private key, which the reader returns
            // as a key pair. The public key block written after it is not read here.
            return (AsymmetricCipherKeyPair)new PemReader(new StringReader(base64KeyText)).ReadObject();
        }

        /// <summary>
        /// Generates a new asymmetric algorithm key pair
        /// </summary>
        private AsymmetricCipherKeyPair createKeys() {
            
            RsaKeyPairGenerator r = new RsaKeyPairGenerator();
            // A 1024-bit modulus gives 128-byte RSA blocks.
            r.Init(new KeyGenerationParameters(new SecureRandom(), 1024));

            AsymmetricCipherKeyPair keys = r.GenerateKeyPair();

            StringWriter str = new StringWriter();
            var pemWriter = new PemWriter(str);
            pemWriter.WriteObject(keys.Private);
            pemWriter.WriteObject(keys.Public);
            pemWriter.Writer.Flush();

            string cipherText = str.ToString();
            // With Enigma the file holds Base64 AES ciphertext. Turning Enigma on or off, or
            // changing its salt or password, for an existing file makes readKeys fail.
            if (enigma != null) {
                cipherText = enigma.encrypt(cipherText);
            }
            File.WriteAllText(FullPath, cipherText);

            return keys;
        }

        private string convertPubKeyToString(AsymmetricCipherKeyPair keys) {
            return convertKeyToString(keys.Public);
        }

        private string convertPvtKeyToString(AsymmetricCipherKeyPair keys) {
            return convertKeyToString(keys.Private);
        }

        
        private string convertKeyToString(AsymmetricKeyParameter key) {
            StringWriter str = new StringWriter();
            var pvtKeyWriter = new PemWriter(str);
            pvtKeyWriter.WriteObject(key);
            pvtKeyWriter.Writer.Flush();
            return str.ToString();
        }

        private string FullPath {
            get {
                // Every instance uses this one file in the data folder, so all instances share one
                // key pair.
                return Path.Combine(ServicePaths.getDataFolder(), FILENAME);
            }
        }

        /// <summary>
        /// Gets the PEM encoded public key, for inclusion in messages sent to the server
        /// </summary>
        public string PublicKey {
            get {
                return publicKeyString;
            }
        }

    }
}
