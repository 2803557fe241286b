/*
 * Agent subject areas; NONE is 0, so it is the default.
 */
namespace QuaneVex.DataTypes.Enums{
    public enum AgentCategory{ 
        NONE = 0,
        DATABASE = 1,
        OS = 2,
        NETWORK = 3,
        EMAIL = 4
    }
}
