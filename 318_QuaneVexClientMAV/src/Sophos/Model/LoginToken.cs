using System;

namespace QuaneVex.Client.MAV.Sophos
{
    /// <summary>OAuth2 access token of Sophos Central (id.sophos.com), kept until ExpiryDate.</summary>
    public class LoginToken
    {
        public string AccessToken { get; set; } = string.Empty;

        /// <summary>Now + expires_in; MinValue when the reply had no usable expires_in, which makes the next call refresh.</summary>
        public DateTime ExpiryDate { get; set; } = DateTime.MinValue;
    }
}
