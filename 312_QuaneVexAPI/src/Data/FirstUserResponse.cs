/*
 * Reply with two flags, emailSent and created, plus customer number, secret key and customer id
 * strings.
 */
namespace QuaneVex.API.Data
{
    public class FirstUserResponse
    {
        public bool emailSent { get; set; }
        public bool created { get; set; }
        public string customerNr { get; set; }
        public string secretKey { get; set; }
        public string customerId { get; set; }
    }
}
