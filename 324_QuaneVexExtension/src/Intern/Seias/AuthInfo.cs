/*
 * Container id and token, sent in every request body derived from this class.
 */
namespace QuaneVex.Extension.Intern.Seias
{
    class AuthInfo
    {
        public string ContainerId { get; set; }

        public string Token { get; set; }
    }

}
