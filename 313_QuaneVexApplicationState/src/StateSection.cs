/*
 * Holds a named group of state entries keyed by entry name, so adding an entry whose name already
 * exists replaces the earlier one instead of failing.
 */
using QuaneVex.Interfaces.ApplicationState;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVex.ApplicationState
{
    public class StateSection : IApplicationStateSection
    {
        private Dictionary<string, IApplicationStateEntry> entries = new Dictionary<string, IApplicationStateEntry>();

        public StateSection(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Each read builds a new list, so editing it leaves the section unchanged.
        /// </summary>
        public List<IApplicationStateEntry> Entries {
            get
            {
                return entries.Values.ToList();
            }
        }

        public void addEntry(string name, object value)
        {
            this.addEntry(new StateEntry(name, value));
        }

        public void addEntry(IApplicationStateEntry entry)
        {
            // Without this removal, Dictionary.Add would throw for a name already present; e.g.
            // adding "mode"=1 then "mode"=2 leaves one entry holding 2.
            this.removeEntry(entry);
            this.entries.Add(entry.Name, entry);
        }

        public void removeEntry(IApplicationStateEntry entry)
        {
            this.removeEntry(entry.Name);
        }

        public void removeEntry(string name)
        {
            if (this.entries.ContainsKey(name))
            {
                this.entries.Remove(name);
            }
        }
    }
}
