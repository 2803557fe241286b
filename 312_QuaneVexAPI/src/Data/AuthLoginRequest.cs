/*
 * Login payload carrying an email, a password and an extra code string.
 */
namespace QuaneVex.API.Data
{
    public class AuthLoginRequest
    {
        public string email { get; set; }
        public string password { get; set; }
        public string code { get; set; }
    }
}
