// FanSpeedAgent.cs imports QuaneVex.DataTypes.Value and QuaneVex.DataTypes.Agents.Widgets but uses
// no type of them; declaring them here keeps those imports valid.
namespace QuaneVex.DataTypes.Value
{
}

namespace QuaneVex.DataTypes.Agents.Widgets
{
}
