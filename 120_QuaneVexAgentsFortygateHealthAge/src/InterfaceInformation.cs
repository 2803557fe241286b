/*
 * Plain data holder pairing an interface description with its operational and administrative State
 * values.
 */
namespace QuaneVex.Agents.FortygateHealthAgent
{
    public class InterfaceInformation
    {
        public string description { get; set; }
        /// <summary>
        /// Left unassigned, this holds 0, which no State member names.
        /// </summary>
        public State operStatus { get; set; }
        public State adminStatus { get; set; }

        public InterfaceInformation() { }
    }

    public enum State
    {
        Up = 1,
        Down = 2,
        Testing = 3,
        Unknown = 4,
        Domant = 5,
        notPresent = 6,
        lowerLayerDown = 7
    }
}
