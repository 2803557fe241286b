// SMARTAgent.cs imports QuaneVex.Agent.Interfaces and QuaneVex.DataTypes.Server but uses no type
// of them; declaring them here keeps those imports valid.
namespace QuaneVex.Agent.Interfaces
{
}

namespace QuaneVex.DataTypes.Server
{
}
