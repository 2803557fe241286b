namespace QuaneVex.Interfaces.ApplicationState
{
    /// <summary>
    /// Element, welches angezeigt werden kann. Bspw. Version, CLR, ...
    /// </summary>
    public interface IApplicationStateEntry
    {
        /// <summary>
        /// Bezeichnung: Version:, ...
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Angezeigter Wert: 1.0.4.13, 3.20.2
        /// </summary>
        object Value { get; }
    }
}
