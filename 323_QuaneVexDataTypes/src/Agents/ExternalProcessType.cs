/*
 * Kinds of external process wrapper; SymantecEndpointAgent shares value 2.
 */
namespace QuaneVex.DataTypes.Agents {
    public enum ExternalProcessType{
        PowerShellWrapper = 1,
        ThirtyTwoBitWrapper = 2,
        SymantecEndpointAgent = ThirtyTwoBitWrapper
    }
}
