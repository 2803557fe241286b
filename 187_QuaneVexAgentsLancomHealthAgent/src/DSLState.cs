/*
 * Seven contiguous line states from 0 to 6; Unknown is zero, so it is the default value.
 */
namespace QuaneVex.Agents.LancomHealthAgent
{
    public enum DSLState
    {
        /// <remarks>Lancom Intern</remarks>
        Unknown = 0,
        Down    = 1,
        Idle    = 2,
        Handshake = 3,
        Training  = 4,
        Showtime  = 5,
        Shutdown  = 6
    }
}
