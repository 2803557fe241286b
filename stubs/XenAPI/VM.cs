// Stands in for the XenServer .NET SDK (XenAPI), a replacement written for this project: VM
// (VM.get_all, VM.get_record) and its power state.
using System;
using System.Collections;
using System.Collections.Generic;

namespace XenAPI
{
    public enum vm_power_state { Halted, Paused, Running, Suspended, unknown }

    public class VM
    {
        public string uuid;
        public string name_label;
        public vm_power_state power_state;
        /// <summary>Templates are listed by VM.get_all too; they cannot run.</summary>
        public bool is_a_template;
        public List<XenRef<VIF>> VIFs;

        private VM(Hashtable record)
        {
            uuid = Record.str(record, "uuid");
            name_label = Record.str(record, "name_label");
            if (!Enum.TryParse(Record.str(record, "power_state"), true, out power_state))
                power_state = vm_power_state.unknown;
            is_a_template = Record.boolean(record, "is_a_template");
            VIFs = Record.references<VIF>(record["VIFs"]);
        }

        public static List<XenRef<VM>> get_all(Session session) => Record.references<VM>(session.call("VM.get_all"));

        public static VM get_record(Session session, XenRef<VM> vm) =>
            new VM((Hashtable)session.call("VM.get_record", vm.opaque_ref));
    }
}
