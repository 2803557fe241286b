/*
 * Declares a runnable action taking an optional JSON parameter object, null by default.
 */
using Newtonsoft.Json.Linq;

namespace QuaneVex.Interfaces.RemoteExecution
{
    public interface IRemoteAction
    {
        void run(JObject param = null);
    }
}
