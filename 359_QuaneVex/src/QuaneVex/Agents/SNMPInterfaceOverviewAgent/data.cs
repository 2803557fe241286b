/*
 * Data holders for the interface check: IFXInterface carries one interface's IFX values,
 * BandwidthInfo stores counters from an earlier check, and the two enums give names to the numeric
 * operational and admin states.
 */
using System;
namespace QuaneVex.Agents.SNMPInterfaceOverviewAgent
{
    class IFXInterface
    {
        public long OctectsIN { set; get; }
        public long OctectsOUT { set; get; }
        public int Speed { set; get; }
        public string Alias { set; get; }

        public IFXInterface()
        {
            // -1 and null mean "not received"; the health check tests Speed and OctectsIN against
            // -1 to decide which counters to use.
            OctectsIN = -1;
            OctectsOUT = -1;
            Speed = -1;
            Alias = null;
        }
    }
}

namespace Agents.SNMPInterfaceOverviewAgent
{
    class BandwidthInfo
    {
        public long LastValueIN { get; set; }
        public long LastValueOUT { get; set; }
        public DateTime LastCheck { get; set; }
    }

    public enum OperState
    {
        UNKNOWN = 1,
        UP = 2,
        DOWN = 3,
        TESTING = 4,
        DORMANT = 5,
        NOTPRESENT = 6,
        LOWERLAYERDOWN = 7
    }

    public enum AdminState
    {
        UP = 1,
        DORMANT = 2, //DOWN in the past
        DOWN = 3, //TESTING in the past
        TESTING = 4 //is the new official "down"
    }

}
