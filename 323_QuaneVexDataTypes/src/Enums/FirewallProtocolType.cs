/*
 * Firewall protocols; TCP is 0, so it is the default.
 */
namespace QuaneVex.DataTypes.Enums{
    public enum FirewallProtocolType{ 
            TCP = 0,
            UDP = 1
    }
}
