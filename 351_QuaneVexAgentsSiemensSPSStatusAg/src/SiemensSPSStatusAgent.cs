using log4net;
using System;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.SiemensSPSStatusAgent {
    /// <summary>
    /// Die Klasse SiemensSPSStatusAgent überprüft den Status und die Inventarinformationen
    /// einer Siemens SPS anhand der übergebenen Parameter.
    /// </summary>
    [Agent("SiemensSPSStatusAgent",
        "BBEEE658-5132-4F6C-8FA7-AD0A68E32BEB", true,
        Author = "Max Mustermann", Version = "1.0", CreateDate = "09.08.2016", Category = "hardware")]
    public class SiemensSPSStatusAgent : GenericAgent {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SiemensSPSStatusAgent));

        /// <summary>
        /// Functions instance
        /// </summary>
        private SiemensSPSStatusFuncs funcs = new SiemensSPSStatusFuncs();

        /// <summary>
        /// Führe den Agent aus
        /// </summary>
        /// <returns>Das Ergebnis des Agenten</returns>
        public override Result execute() {
            // The result starts as main with a count of 1 and carries this agent's Guid, so every
            // early return below still identifies which agent produced it.
            Result result = new Result("main", 1, this.Guid); // Ergebnis Objekt erstellen
            // With any parameter missing the run is reported as Null, not Critical, and no summary
            // value is added.
            if (no_arguments()) { // überprüfe ob Argumente vorhanden sind
                result.State = ResultState.Null;
                return result;
            }

            // Any exception while reading parameters or checking the controller ends here, so the
            // caller always gets a Critical result with a summary.
            try {
                string plcType = Parameter["plcType"];
                string ip = Parameter["ip"];
                string connectionDB = Parameter["connDb"];
                string wordUserAddr = Parameter["wordUserCode"];
                string stringUserAddr = Parameter["stringUserText"];
                string positiveUserCodesRaw = Parameter["posUserCodes"];

                result = funcs.getSiemensSPSStatus(plcType, ip, connectionDB, wordUserAddr, stringUserAddr, positiveUserCodesRaw, result);
            } 
            catch (Exception e) {
                log4.Error("Siemens SPS, in execute", e);
                result.Message = "An unknown error occured during the initialisation of our Siemens SPS Status check!";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }
            // Summary hinzufügen und dann das gesamte Ergebnis zurückgeben.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// Überprüfe ob die notwendigen Argumente vorhanden sind
        /// Diese überprüfung ist notwendig, da der Server manchmal versucht den
        /// Agent auch ohne Argumente durchzuführen.
        /// </summary>
        public bool no_arguments() {
            // Any one of the six parameters being empty is enough to skip the run.
            return
                isParameterEmpty("plcType") ||
                isParameterEmpty("ip") ||
                isParameterEmpty("connDb") ||
                isParameterEmpty("wordUserCode") ||
                isParameterEmpty("stringUserText") ||
                isParameterEmpty("posUserCodes");
        }
    }
}
