/*
 * Auth reply carrying an ApiKey string alongside a message.
 */
namespace QuaneVex.API.Data
{
    public class AuthResponse
    {
        public string ApiKey { get; set; }
        public string message { get; set; }
    }
}
