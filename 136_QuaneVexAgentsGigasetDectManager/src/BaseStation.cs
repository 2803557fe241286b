namespace QuaneVex.Agents.GigasetDectManagerAgent
{
    public class BaseStation
    {
        /// <summary>
        /// Every field starts at -1 or empty, so a station whose value was never filled in keeps
        /// that value and shows it.
        /// </summary>
        private string name = string.Empty;
        private int rpn = -1;
        private int connections = -1;
        private int syncLevel = -1;
        private int busyCnt = -1;
        private int callDrops = -1;
        /// <summary>
        /// The misspelt name is used as it stands by the property below and by the checks in
        /// GigasetDectManagerFuncs.
        /// </summary>
        private int aysncCnt = -1;
        private int connDrops = -1;
        private string dateFrom = string.Empty;
        private string dateTo = string.Empty;

        public BaseStation()
        {

        }
        /// <summary>
        /// Name of the Base Station/DECT-Sync
        /// </summary>
        public string Name { get => name; set => name = value; }
        /// <summary>
        /// RPN of the base station
        /// </summary>
        public int Rpn { get => rpn; set => rpn = value; }
        /// <summary>
        /// Number of current connections
        /// </summary>
        public int Connections { get => connections; set => connections = value; }
        /// <summary>
        /// Synclevel of this connection
        /// </summary>
        public int SyncLevel { get => syncLevel; set => syncLevel = value; }
        /// <summary>
        /// Number of busy counts
        /// </summary>
        public int BusyCnt { get => busyCnt; set => busyCnt = value; }
        /// <summary>
        /// Number of dropped calls
        /// </summary>
        public int CallDrops { get => callDrops; set => callDrops = value; }
        /// <summary>
        /// Number of Async counts
        /// </summary>
        public int AysncCnt { get => aysncCnt; set => aysncCnt = value; }
        /// <summary>
        /// Number of dropped connections
        /// </summary>
        public int ConnDrops { get => connDrops; set => connDrops = value; }
        /// <summary>
        /// Datefrom yyyy-mm-dd
        /// </summary>
        public string DateFrom { get => dateFrom; set => dateFrom = value; }
        /// <summary>
        /// Todate yyyy-mm-dd
        /// </summary>
        public string DateTo { get => dateTo; set => dateTo = value; }
    }
}
