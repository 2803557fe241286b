/*
 * Holds five strings set through the constructor and readable or replaceable through matching
 * properties, with no validation, conversion or checks between them.
 */
namespace QuaneVex.Agents.McAfeeEpoHealthAgent
{
    public class McAfeePattern
    {
        private string name;
        private string desc;
        private string productVersion;
        private string productVersion64;
        private string hotfix;

        /// <summary>
        /// Each property reads and writes its backing field directly, so any value, null included,
        /// is stored exactly as given.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string Desc
        {
            get
            {
                return desc;
            }
            set
            {
                desc = value;
            }
        }

        public string ProductVersion
        {
            get
            {
                return productVersion;
            }
            set
            {
                productVersion = value;
            }
        }

        public string ProductVersion64
        {
            get
            {
                return productVersion64;
            }
            set
            {
                productVersion64 = value;
            }
        }

        public string Hotfix
        {
            get
            {
                return hotfix;
            }
            set
            {
                hotfix = value;
            }
        }

        /// <summary>
        /// Arguments are stored by position: version goes to ProductVersion and version64 to
        /// ProductVersion64, so swapping the two at a call site mixes them up with no error.
        /// </summary>
        public McAfeePattern(string name, string desc, string version, string version64, string hotfix)
        {
            this.name = name;
            this.desc = desc;
            this.productVersion = version;
            this.productVersion64 = version64;
            this.hotfix = hotfix;
        }
    }
}
