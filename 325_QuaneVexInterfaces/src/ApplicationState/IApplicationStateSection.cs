/*
 * Declares a named group of state entries, added as a finished entry or a name/value pair and
 * removed by entry object or by name.
 */
using System.Collections.Generic;

namespace QuaneVex.Interfaces.ApplicationState
{
    /// <summary>
    /// Section, in welches verschiedene Elemente gruppiert sind.
    /// </summary>
    public interface IApplicationStateSection
    {
        string Name { get; }
        List<IApplicationStateEntry> Entries { get; }
        void addEntry(IApplicationStateEntry entry);
        void addEntry(string name, object value);

        void removeEntry(IApplicationStateEntry entry);
        void removeEntry(string name);
    }
}
