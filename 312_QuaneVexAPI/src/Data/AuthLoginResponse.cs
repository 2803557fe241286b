/*
 * Login reply that carries only a message string.
 */
namespace QuaneVex.API.Data
{
    public class AuthLoginResponse
    {
        public string message { get; set; }
    }
}
