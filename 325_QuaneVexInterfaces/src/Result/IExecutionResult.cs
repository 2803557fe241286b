/*
 * Declares an execution outcome: success flag, message text and a JSON data array.
 */
using Newtonsoft.Json.Linq;

namespace QuaneVex.Interfaces.Result
{
    public interface IExecutionResult
    {
        bool Success { get; }
        string Message { get; }
        JArray Data { get; }
    }
}
