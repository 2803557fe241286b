/*
 * Declares a dispatcher whose credential interceptor can be read and replaced.
 */
namespace QuaneVex.Interfaces.Communicator
{
    public interface IRequestDispatcher
    {
        ICredentialInterceptor CredentialInterceptor { get; set; }
    }
}
