/*
 * Immutable name and state pair that AviraStatusInfo.AllModules builds for each of its modules.
 */
namespace QuaneVex.Agents.Antivirus
{
    public struct AviraService
    {
        public string Name
        {
            get;
            private set;
        }

        public AviraServiceStates State
        {
            get;
            private set;
        }

        public AviraService(string name, AviraServiceStates state)
            : this()
        {
            this.Name = name;
            this.State = state;
        }
    }
}
