namespace QuaneVex.DataTypes.Enums
{
    /// <summary>
    /// Agent areas; an agent's UniqueNumber is its area value followed by its own three digits
    /// (Base 1 and "009" give 1009).
    /// </summary>
    public enum AgentAreas
    {
        Base = 1
    }
}
