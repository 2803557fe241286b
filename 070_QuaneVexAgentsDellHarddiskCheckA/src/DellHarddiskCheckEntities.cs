/*
 * Plain holders for one parsed table row each: DellArray for the array table and DellVirtualDisk
 * for the virtual disk table. DellHardDiskFuncs fills them from SNMP values and then judges their
 * states. Neither class has logic beyond storing and returning its values.
 */
using Lextm.SharpSnmpLib;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using System.Net.NetworkInformation;
using QuaneVex.DataTypes;
using Microsoft.Win32;

namespace QuaneVex.Agents.DellHarddiskCheckAgent
{
    /// <summary>
    /// One array row; when its extra columns can't be read, the caller sets RollupState and
    /// CompState to Unknown and SmartAlert to No.
    /// </summary>
    public class DellArray
    {
        string name = string.Empty;
        ArrayState state;
        GenericState rollupState;
        GenericState compState;
        SMARTAlert smartAlert;

        public DellArray(string name, ArrayState state, GenericState rollupState, GenericState compState, SMARTAlert smartAlert)
        {
            this.name = name;
            this.state = state;
            this.rollupState = rollupState;
            this.compState = compState;
            this.smartAlert = smartAlert;
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public ArrayState State
        {
            get { return state; }
            set { state = value; }
        }

        public GenericState RollupState
        {
            get { return rollupState; }
            set { rollupState = value; }
        }

        public GenericState CompState
        {
            get { return compState; }
            set { compState = value; }
        }

        public SMARTAlert SmartAlert
        {
            get { return smartAlert; }
            set { smartAlert = value; }
        }
    }

    /// <summary>
    /// One virtual-disk row: its name, layout code and status code.
    /// </summary>
    public class DellVirtualDisk
    {
        string name = string.Empty;
        VirtualDiskLabel diskLabel;
        VirtualDiskState state;

        /// <summary>
        /// Parameters come as name, label, state, which differs from the field order; callers must
        /// pass the layout before the state.
        /// </summary>
        public DellVirtualDisk(string name, VirtualDiskLabel label, VirtualDiskState state)
        {
            this.name = name;
            this.state = state;
            this.diskLabel = label;
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public VirtualDiskLabel DiskLabel
        {
            get { return diskLabel; }
            set { diskLabel = value; }
        }

        public VirtualDiskState State
        {
            get { return state; }
            set { state = value; }
        }
    }
}
