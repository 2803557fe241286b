using System;
using log4net;
using log4net.Config;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using QuaneVex.Agents.Helpers.Sensor;
using Microsoft.Win32;

namespace QuaneVex.Agents.RAMicroServerAgent {
    /// <summary>
    /// Konfiguration fuer unseren lokalen MS SQL Server
    /// </summary>
    public class RAMicroSQLConfig {
        /// <summary>
        /// SQL Server Hostname
        /// </summary>
        public string Server {
            get { return server; }
            set { server = value; }
        }
        private string server = string.Empty;

        /// <summary>
        /// SQL Server Port
        /// </summary>
        public int Port {
            get { return port; }
            set { port = value; }
        }
        /// <summary>
        /// 1433 is the standard default port of MS SQL Server.
        /// </summary>
        private int port = 1433;

        /// <summary>
        /// Datenbankname (immer 'master' benutzen!)
        /// </summary>
        public string DbName {
            get { return dbName; }
            set { dbName = value; }
        }
        /// <summary>
        /// This defaults to "master", and the summary above says to keep it that way.
        /// </summary>
        private string dbName = "master";
    }

    /// <summary>
    /// Welche Clients komnnen von RA-Micro laut Lizenzen auf den Server?
    /// </summary>
    public class RAMicroClient {
        /// <summary>
        /// Hostname des Computers
        /// </summary>
        public string SystemName {
            get { return systemName; }
            set { systemName = value; }
        }
        private string systemName = string.Empty;

        /// <summary>
        /// Nutzer des Computers
        /// </summary>
        public string Username {
            get { return username; }
            set { username = value; }
        }
        private string username = string.Empty;

        /// <summary>
        /// Datum des letzten Kontakts dieses Rechner ist wie alt
        /// </summary>
        public DateTime Date {
            get { return date; }
            set { date = value; }
        }
        private DateTime date = DateTime.MinValue;

        /// <summary>
        /// Version des Word-Clients
        /// </summary>
        public string LocalVersion {
            get { return localVersion; }
            set { localVersion = value; }
        }
        private string localVersion = string.Empty;

        /// <summary>
        /// Aktuelle Version des Servers
        /// </summary>
        public string CurrentVersion {
            get { return currentVersion; }
            set { currentVersion = value; }
        }
        private string currentVersion = string.Empty;
    }

    /// <summary>
    /// Eine Infoklasse mit den Nutzern pro Produkt
    /// </summary>
    public class RAMicroUserInfo {
        /// <summary>
        /// Aktive Nutzer des RA-Micro Servers (für uns die Anzahl der aktiven Clients in DMSDesktop)
        /// </summary>
        public int ActiveUsers {
            get { return activeUsers; }
            set { activeUsers = value; }
        }
        private int activeUsers = 0;

        /// <summary>
        /// Aktive Nutzer mit WORD
        /// </summary>
        public int ActiveWORD {
            get { return activeWORD; }
            set { activeWORD = value; }
        }
        private int activeWORD = 0;
    }

    /// <summary>
    /// The GUID identifies this agent and is also passed to Result and SensorDB through this.Guid,
    /// so changing it separates new results from stored ones.
    /// </summary>
    [Agent("RAMicroServerAgent", "5816D5FB-0D0B-46EC-9B93-5E8A4B34E807", true, Author = "Alex Example", Version = "6.0.0.0", CreateDate = "17.12.2019", Category = "Operating System")]
    /// <summary>
    /// Unser RA Micro ECO Server Agent
    /// </summary>
    public class RAMicroServerAgent : GenericAgent {
        /// <summary>
        /// Funktionen für den RA Micro Server Agent
        /// </summary>
        RAMicroServerFuncs funcs = new RAMicroServerFuncs();

        /// <summary>
        /// Default-Konstruktor
        /// </summary>
        public RAMicroServerAgent() {

        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(RAMicroServerAgent));
        /// <summary>
        /// This is created anew on each execute, only after the required parameters are present,
        /// and is handed to the server check.
        /// </summary>
        private SensorDB db;

        /// <summary>
        /// Hauptlogik unseres Agents
        /// </summary>
        /// <returns>Alle meine Agent-Ergebnisse</returns>
        public override Result execute() {
            // The result starts with the value 100; its final state is whatever the server check
            // or the error path sets.
            Result res = new Result("main", 100, this.Guid);
            //Ermittle ALLE Parameter

            //Wurden nicht alle Pflicht-Parameter angegeben?  -->  Abbruch!
            if (no_args()) {
                res.State = ResultState.Unknown;
                return res;
            }

            try {
                //Initialisiere DB-Verbindungsklasse
                db = new SensorDB(this.GetType().Name, this.Guid);

                //Pflichtparamter
                string dataPath = this.Parameter["dataPath"];
                string AdditionalDataPath = String.Empty;
                // A non-numeric maxLicUsage throws here and lands in the outer catch, so the
                // result becomes Critical with unknownInitErr instead of Unknown.
                int maxLicUsage = Int32.Parse(this.Parameter["maxLicUsage"]);

                //optionale Parameter
                bool ignoreSQL = false;
                // Each optional setting is read in its own try with an empty catch, so a malformed
                // value keeps its default and does not stop the other settings or the check.
                try {
                    // Boolean.TryParse writes false on failure, so an unparsable ignoreSQL ends as
                    // false rather than keeping an earlier value.
                    if (!this.isParameterEmpty("ignoreSQL"))
                        Boolean.TryParse(this.Parameter["ignoreSQL"], out ignoreSQL);
                } catch (Exception) { }

                int minDays = 2;
                // If the value cannot be parsed as an integer, Int32.Parse throws before the
                // assignment, so minDays stays at 2.
                try {
                    if (!this.isParameterEmpty("minDaysOutdatedClients"))
                        minDays = Int32.Parse(this.Parameter["minDaysOutdatedClients"]);
                } catch (Exception) { }

                // This is read without a try, unlike the other optional settings, and stays empty
                // when dataPathAR is not set.
                if (!this.isParameterEmpty("dataPathAR"))
                    AdditionalDataPath = this.Parameter["dataPathAR"];

                // -1 is the default handed on when maxFilesFullTextQuery is absent or not an
                // integer; the same holds for maxPdfs below.
                int maxQuery = -1;
                try {
                    if (!this.isParameterEmpty("maxFilesFullTextQuery"))
                        maxQuery = Int32.Parse(this.Parameter["maxFilesFullTextQuery"]);
                } catch (Exception) { }

                int maxPdfs = -1;
                try {
                    if (!this.isParameterEmpty("maxFilesPDFConvert"))
                        maxPdfs = Int32.Parse(this.Parameter["maxFilesPDFConvert"]);
                } catch (Exception) { }

                bool checkEFile = false;
                try {
                    if (!this.isParameterEmpty("checkEFile"))
                        Boolean.TryParse(this.Parameter["checkEFile"], out checkEFile);
                } catch (Exception) { }

                // "noCheck" is the default passed on for the interface setting when
                // checkELOInterface is not given.
                string eloInterface = "noCheck";
                try {
                    if (!this.isParameterEmpty("checkELOInterface"))
                        eloInterface = this.Parameter["checkELOInterface"];
                } catch (Exception) { }

                bool check2Closure = false;
                try {
                    if (!this.isParameterEmpty("checkForClosure"))
                        Boolean.TryParse(this.Parameter["checkForClosure"], out check2Closure);
                } catch (Exception) { }

                // The default "-1|B" pairs a -1 limit with a unit, separated by a pipe, and is
                // passed on unchanged to the server check.
                string maxArchiveSize = "-1|B";
                try {
                    if (!this.isParameterEmpty("maxArchiveSize"))
                        maxArchiveSize = this.Parameter["maxArchiveSize"];
                } catch (Exception) { }

                string archivePath = string.Empty;
                try {
                    if (!this.isParameterEmpty("archivePath"))
                        archivePath = this.Parameter["archivePath"];
                } catch (Exception) { }

                //Hole Daten von unserem RA-Micro Server im Netzwerk oder lokal
                res = funcs.getRAMicroServerInfo(dataPath, maxLicUsage, ignoreSQL, minDays, AdditionalDataPath, maxQuery, maxPdfs, checkEFile, eloInterface, check2Closure, maxArchiveSize, archivePath, db, res);
            } catch (Exception e) {
                // Any exception from creating SensorDB, reading the required parameters or the
                // server check ends up here and replaces the result state with Critical.
                log4.Error("RA Micro Server Status exec", e);
                res.State = ResultState.Critical;
                res.Message = "--ERROR: An unknown error occured during the initialisation of our RA Micro server check!";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // The summary is added after both the success and the error path, so it always mirrors
            // the final state; the early Unknown return skips it.
            res.addValue("summary", new ResultValue(res.State));
            return res;
        }

        /// <summary>
        /// Wurden nicht alle Pflichteingaben angegeben?
        /// </summary>
        /// <returns>true wenn Eingaben fehlen!</returns>
        private bool no_args() {
            // Both required parameters are always checked, since the non-short-circuit | is used;
            // a missing dataPath or maxLicUsage makes execute return Unknown before any database
            // or server work.
            return (isParameterEmpty("dataPath") | isParameterEmpty("maxLicUsage"));
        }
    }
}
