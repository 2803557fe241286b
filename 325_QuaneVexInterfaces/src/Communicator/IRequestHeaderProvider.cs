/*
 * Declares a source of request headers as string name/value pairs.
 */
using System.Collections.Generic;

namespace QuaneVex.Interfaces.Communicator
{
    public interface IRequestHeaderProvider
    {
        IDictionary<string, string> getHeaders();
    }
}
