/*
 * Read-only pair of a name and a value; StateSection stores one of these per entry.
 */
using QuaneVex.Interfaces.ApplicationState;

namespace QuaneVex.ApplicationState
{
    public class StateEntry : IApplicationStateEntry
    {
        public StateEntry(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
