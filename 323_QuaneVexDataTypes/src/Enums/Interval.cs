namespace QuaneVex.DataTypes.Enums
{
    /// <summary>
    /// Named check intervals, in minutes, for AgentConfiguration's interval.
    /// </summary>
    public static class Interval
    {
        /// <summary>Once a day.</summary>
        public const int Seldom = 1440;
    }
}
