namespace QuaneVex.Agents.HPRouterHealthAgent
{
    /// <summary>
    /// One temperature sensor of the entity sensor table; Index and Value stay -1 until they are read.
    /// </summary>
    public class HPTemp
    {
        public int Index { get; set; } = -1;
        /// <summary>The sensor's operational state, checked like the fan and power supply states.</summary>
        public object State { get; set; }
        /// <summary>Degrees Celsius.</summary>
        public double Value { get; set; } = -1;
        public string Name { get; set; } = string.Empty;
    }
}
