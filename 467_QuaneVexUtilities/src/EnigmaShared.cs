namespace QuaneVex.Utilities {
    /// <summary>
    /// The Enigma whose key the client shares with its master and the server: customer number and
    /// secret key. CryptoService uses it for values that are not bound to one container.
    /// </summary>
    public class EnigmaShared : Enigma {
        public EnigmaShared(string salt, string password) : base(salt, password) { }
    }
}
