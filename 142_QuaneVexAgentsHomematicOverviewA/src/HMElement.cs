/*
 * Pairs a numeric id with an element name, both set by the constructor; HomematicFuncs keys these
 * objects by the name.
 */
namespace QuaneVex.Agents.HomematicOverviewAgent
{
    internal class HMElement
    {
        public int Id
        {
            get { return id; }
            set { id = value; }
        }
        public string ElName
        {
            get { return elName; }
            set { elName = value; }
        }

        private int id = -1;
        private string elName = string.Empty;

        public HMElement(int id, string name)
        {
            this.id = id;
            elName = name;
        }
    }
}
