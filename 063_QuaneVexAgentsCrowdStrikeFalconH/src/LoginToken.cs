/*
 * Holds an access token and its expiry time; the token starts empty and the expiry at
 * DateTime.MinValue until they are set.
 */
using System;

namespace QuaneVex.Agents.CrowdStrikeFalconHealthAgent
{
    public class LoginToken
    {
        private string accessToken = string.Empty;
        private DateTime expiryDate = DateTime.MinValue;

        public string AccessToken
        {
            get { return accessToken; }
            set { accessToken = value; }
        }

        public DateTime ExpiryDate
        {
            get { return expiryDate; }
            set { expiryDate = value; }
        }


    }
}
