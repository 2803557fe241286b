/*
 * Auth payload with credentials, an integer type, a name, an optional numeric validUntil (null
 * when absent) and a code.
 */
namespace QuaneVex.API.Data
{
    public class AuthRequest
    {
        public string email { get; set; }
        public string password { get; set; }
        public int type { get; set; }
        public string name { get; set; }
        public long? validUntil { get; set; }
        public string code { get; set; }
    }
}
