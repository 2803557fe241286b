/*
 * Pairs an access token string with its expiry time. Until ExpiryDate is set, it stays
 * DateTime.MinValue, which is earlier than any real date.
 */
namespace QuaneVex.Agents.TPLinkOmadaControllerAgent
{
    public class LoginToken
    {
        private string accessToken = string.Empty;

        public string AccessToken
        {
            get
            {
                return this.accessToken;
            }

            set
            {
                this.accessToken = value;
            }
        }

        private System.DateTime expiryDate = System.DateTime.MinValue;

        public System.DateTime ExpiryDate { get { return this.expiryDate; } set { this.expiryDate = value; } }
    }
}
