using Newtonsoft.Json;

namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    public enum OperState
    {
        /// <summary>
        /// Down (0) and DOWN (2) are separate members with different values.
        /// </summary>
        Down = 0,
        UP = 1,
        DOWN = 2,
        TESTING = 3,
        UNKNOWN = 4,
        DORMANT = 5,
        NOT_PRESENT = 6,
        /// <summary>
        /// The dashboard shows "-" for a port that is not in use; it is read as -6.
        /// </summary>
        UNUSED = -6,
        LINKUP = 8,
        LOWER_LAYER_DOWN = 7
    }
}
