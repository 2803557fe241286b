using Newtonsoft.Json;

namespace QuaneVex.Utilities.Crypto {
    /// <summary>
    /// A user account sent by the server with its password encrypted; the password is decrypted
    /// with the container's keys only when it is read.
    /// </summary>
    public class EncryptedCredentials {
        public string UserName { get; set; }
        public string Domain { get; set; }

        [JsonProperty("Password")]
        public string EncryptedPassword { get; set; }

        [JsonIgnore]
        public string Password => CryptoService.Instance.decrypt(EncryptedPassword, false);

        [JsonIgnore]
        public string FullUserName => string.IsNullOrEmpty(Domain) ? UserName : Domain + "\\" + UserName;
    }
}
