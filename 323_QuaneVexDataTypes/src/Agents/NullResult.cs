/*
 * A Result with empty key and agent id, version 0, state OK.
 */
namespace QuaneVex.DataTypes.Agents{
    public class NullResult : Result {
        public NullResult() : base("", 0, "") { }
    }
}
