/*
 * One interface's alias, speed and octet counters as read from the IFX walk; -1 means no value was
 * read.
 */
using System;

namespace QuaneVex.Agents.SwitchPortMonitorAgent
{
    public class IFXInterface
    {
        public String Alias { get; set; } = String.Empty;
        public long OctectsOUT { get; set; } = -1;
        public int Speed {get;set;} = -1;
        public long OctectsIN { get; set; } = -1;
    }
}
