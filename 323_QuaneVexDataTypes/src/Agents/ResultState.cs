using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.DataTypes.Agents{
    /// <summary>
    /// Numbers are explicit and have a gap before Hidden at 100, so stored values stay stable when
    /// members are added.
    /// </summary>
    public enum ResultState{
        Information = 1,
        OK = 2,
        Warning = 3,
        Error = 4,
        Fatal = 5,
        ForcedError = 6,
        ParamMissing = 7,
        Hidden = 100
    }
}
