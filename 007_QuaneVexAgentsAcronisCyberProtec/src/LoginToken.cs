/*
 * Holds an access token and its expiry time. A new instance has an empty token, and its ExpiryDate
 * is DateTime.MinValue, earlier than any real time.
 */
using System;

namespace QuaneVex.Agents.AcronisCyberProtectAgent
{
    public class LoginToken
    {
        private string accessToken = string.Empty;
        private DateTime expiryDate = DateTime.MinValue;

        public LoginToken()
		{

		}

        public string AccessToken { get => accessToken; set => accessToken = value; }
        public DateTime ExpiryDate { get => expiryDate; set => expiryDate = value; }
    }
}
