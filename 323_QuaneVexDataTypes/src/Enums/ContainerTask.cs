/*
 * Container task kinds; SHADOW is another name for SHADOWS, value 2.
 */
namespace QuaneVex.DataTypes.Enums{
    public enum ContainerTask{ 
            HEARTBEAT = 0,
            MEASUREMENT = 1,
            SHADOWS = 2,
            INVENTORY = 3,
            UPDATE = 4,
            SHADOW = SHADOWS
    }
}
