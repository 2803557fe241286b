/*
 * An empty RemoteData with the default 10000 ms timeout.
 */
namespace QuaneVex.DataTypes.Agents {
    public class NullRemoteData : RemoteData {
        public NullRemoteData() : base() {
        }
    }
}
