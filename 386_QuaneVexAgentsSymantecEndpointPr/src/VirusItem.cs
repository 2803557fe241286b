/*
 * Describes one virus found on an endpoint by name, level, type and secondary type, and sits in an
 * InfectedEndpoint's virus list. The properties only store and return their backing fields.
 */
namespace QuaneVex.Agents.SymantecEndpointProtectionAgent
{
    public class VirusItem
    {
        private string name = string.Empty;
        /// <summary>
        /// These three enum fields have no initializer, so until set they hold their enum's zero
        /// value.
        /// </summary>
        private VirusLevel vLevel;
        private VirusType vType;
        private SecondaryVirusType svType;

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                // The value is stored as given, so Name can become null even though it starts as
                // string.Empty.
                this.name = value;
            }
        }

        public VirusLevel VLevel
        {
            get
            {
                return this.vLevel;
            }
            set
            {
                this.vLevel = value;
            }
        }

        public VirusType VType
        {
            get
            {
                return this.vType;
            }
            set
            {
                this.vType = value;
            }
        }

        public SecondaryVirusType SvType
        {
            get
            {
                return this.svType;
            }
            set
            {
                this.svType = value;
            }
        }
    }
}
