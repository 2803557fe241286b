/*
 * Health ratings for a disk, with UNKNOWN as the zero default.
 */
namespace QuaneVex.Agents.Helpers.HDD {
    public enum HealthState {
        UNKNOWN = 0,
        GOOD,
        CAUTION,
        BAD
    }
}
