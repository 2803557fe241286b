namespace QuaneVex.DataTypes.RPC
{
    /// <summary>
    /// This class is used as a response for a getAllSysINfoExtended call but
    /// it contains more information which where usefull for the specific task.
    /// It isn't part of the client api
    /// </summary>
    public class ExtendedContainerInfo
    {
        /// <summary>
        /// Construtor
        /// </summary>
        public ExtendedContainerInfo(string name, string ip, bool isMAC, bool isServer, bool isVm, string osName, string osVersion, string osServicePack, 
            int numberOfProcessors, long totalRam, int architecture,string dotNetVersions, long lastBootUpTime, string pcvisitId, string publicKey, string lastRebootInfo, string publicIp, int seVersion)
        {
            // Every field is assigned only here and read afterwards through get-only properties,
            // so an instance cannot change after construction. Values are stored exactly as
            // passed, with no null or range checks.
            this.name = name;
            this.ip = ip;
            this.isMAC = isMAC; 
            this.isServer = isServer;
            this.isVm = isVm;
            this.osName = osName;
            this.osVersion = osVersion;
            this.osServicePack = osServicePack;
            this.numberOfProcessors = numberOfProcessors;
            this.totalRam = totalRam;
            // Architecture is kept as a plain int bit width, not as an enum or string.
            this.architecture = architecture;
            this.dotNetVersions = dotNetVersions;
            this.lastBootUpTime = lastBootUpTime;
            this.pcvisitId = pcvisitId;
            this.publicKey = publicKey;
            this.lastRebootInfo = lastRebootInfo;
            this.publicIp = publicIp;
            this.seVersion = seVersion;
        }

        /// <summary>
        /// Construtor with the machine's MAC addresses (as one string, the form the register and
        /// container-error requests send them in).
        /// </summary>
        public ExtendedContainerInfo(string name, string ip, string macAddresses, bool isMAC, bool isServer, bool isVm, string osName, string osVersion, string osServicePack,
            int numberOfProcessors, long totalRam, int architecture, string dotNetVersions, long lastBootUpTime, string pcvisitId, string publicKey, string lastRebootInfo, string publicIp, int seVersion)
            : this(name, ip, isMAC, isServer, isVm, osName, osVersion, osServicePack, numberOfProcessors, totalRam, architecture, dotNetVersions, lastBootUpTime, pcvisitId, publicKey, lastRebootInfo, publicIp, seVersion)
        {
            this.macAddresses = macAddresses;
        }

        private string macAddresses;

        /// <summary>
        /// MAC addresses of the machine; null when built with the constructor without them.
        /// </summary>
        public string MacAddresses
        {
            get { return macAddresses; }
        }

        // name of the machine
        private string name;

        // ip of the machine
        private string ip;

        /// <summary>
        /// is the machine a mac?
        /// </summary>
        private bool isMAC;

        /// <summary>
        /// is the machine a windows server?
        /// </summary>
        private bool isServer;

        /// <summary>
        /// is the machine a virtual maschine
        /// </summary>
        private bool isVm;

        /// <summary>
        /// the name of operating system
        /// </summary>
        private string osName;

        /// <summary>
        /// the version of the operting system
        /// </summary>
        private string osVersion;

        /// <summary>
        /// the servicepack of the operating system
        /// </summary>
        private string osServicePack;

        // the amount of processore
        private int numberOfProcessors;

        /// <summary>
        /// the total amount of ram
        /// </summary>
        private long totalRam;

        /// <summary>
        /// the architecture of the system 32 bit or 64 bit
        /// </summary>
        private int architecture;

        /// <summary>
        /// .NET installations
        /// </summary>
        private string dotNetVersions;

        /// <summary>
        /// Stored as the raw number passed in; no unit conversion happens in this class.
        /// </summary>
        private long lastBootUpTime;

        /// <summary>
        /// Kept only for reading back, like the other identifiers below; nothing here checks or
        /// formats it.
        /// </summary>
        private string pcvisitId;

        private string publicKey;

        private string lastRebootInfo;

        /// <summary>
        /// PublicIp is kept apart from ip, so the machine's own address and its public address can
        /// differ.
        /// </summary>
        private string publicIp;

        /// <summary>
        /// seVersion is a plain int taken as given; nothing here compares or validates it.
        /// </summary>
        private int seVersion;

        // properties

        public string Name 
        { 
            get { return name; }
        }

        public string Ip
        {
            get { return ip; }
        }

        /// <summary>
        /// is the system a mac one
        /// </summary>
        public bool IsMac
        {
            get { return isMAC; }
        }

        public bool IsVm
        {
            get { return isVm; }
        }

        /// <summary>
        /// the name of the operating system
        /// </summary>
        public string OsName
        {
            get { return osName; }
        }

        /// <summary>
        /// the servicepack of the operating system
        /// </summary>
        public string OsServicePack
        {
            get { return osServicePack; }
        }

        /// <summary>
        /// the version of the operating system
        /// </summary>
        public string OsVersion
        {
            get { return osVersion; }
        }

        /// <summary>
        /// is the system a windows server
        /// </summary>
        public bool IsServer
        {
            get { return isServer; }
        }

        /// <summary>
        /// the amount of processors
        /// </summary>
        public int NumberOfProcessors
        {
            get { return numberOfProcessors; }
        }

        /// <summary>
        /// the total amount of ram in byte
        /// </summary>
        public long TotalRam
        {
            // A long is needed because the value is in bytes: 16 GB is 17,179,869,184 bytes, well
            // over int's maximum of 2,147,483,647.
            get { return totalRam; }
        }

        /// <summary>
        /// the functional widith in bit of the installed operating system
        /// </summary>
        public int Architecture
        {
            get { return architecture; }
        }

        /// <summary>
        /// .Net installations
        /// </summary>
        public string DotNetVersions
        {
            // All .NET installations travel in this one string; this class does not split or parse
            // it.
            get { return dotNetVersions; }
        }

        public long LastBootUpTime
        {
            get { return lastBootUpTime; }
        }

        public string PcvisitId
        {
            get { return pcvisitId; }
        }

        public string PublicKey
        {
            get { return publicKey; }
        }

        public string LastRebootInfo
        {
            get { return lastRebootInfo; }
        }

        public string PublicIp
        {
            get { return publicIp; }
        }

        public int SeVersion
        {
            get { return seVersion; }
        }
    }
}
