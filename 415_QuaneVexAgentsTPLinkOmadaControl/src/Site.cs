/*
 * Identifies one controller site. getRemoteData lists a site with Id as key and Name as label, and
 * that key is what the "site" parameter later holds.
 */
namespace QuaneVex.Agents.TPLinkOmadaControllerAgent
{
    public class Site
    {
        private string id = string.Empty;

        public string Id
        {
            get
            {
                return this.id;
            }

            set
            {
                this.id = value;
            }
        }

        private string name = string.Empty;

        public string Name { get { return this.name; } set { this.name = value; } }
    }
}
