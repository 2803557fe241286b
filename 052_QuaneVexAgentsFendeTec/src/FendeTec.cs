/*
 * Agent entry point that reads the run parameters and hands the warranty check to a
 * ZaldabexWarrantyFuncs instance. execute requires selectedManu, defaults the expiry threshold to
 * 30 days and the serial to empty, then passes the Result it created into the check and keeps the
 * Result it gets back. A summary value mirroring the final State is added on every path except the
 * missing-argument one.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace QuaneVex.Agents.FendeTec {
    [Agent("FendeTec", "1BE7093E-098A-49C0-B06E-E72F197C179C", true,
        Author = "Alex Example", Version = "6.0.0.0", CreateDate = "05.1.2020",
        Category = ("Operating System") )]
    public class FendeTec : GenericAgent {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FendeTec));
        
        private ZaldabexWarrantyFuncs funcs = new ZaldabexWarrantyFuncs();
        
        
        public override Result execute() {
            Result r = new Result("main", 100, this.Guid);

            try {
                // A missing selectedManu returns at once with State Error and no summary value,
                // and the check is skipped.
                if (no_arguments()) {
                    r.State = ResultState.Error;
                    return r;
                }

                string chosenManu = Parameter["selectedManu"];

                double minDaysTillExpiration = 30;
                if (!isParameterEmpty("minDaysTillExpiration")) {
                    minDaysTillExpiration = DoubleParser.parseDouble(Parameter["minDaysTillExpiration"]);
                }

                // An empty serial makes the check fall back to the serial read from the BIOS.
                string serialNr = string.Empty;
                if (!isParameterEmpty("serial")) {
                    serialNr = Parameter["serial"];
                }

                string fujitsiAPIPW = "<FUJITSU_API_PASSWORD>";

                r = funcs.getZaldabexWarrantyInfo(chosenManu, serialNr, minDaysTillExpiration, fujitsiAPIPW, r);

            } catch (Exception ex) {
                log4.Debug("FendeTec - inititialisation failed", ex);
                r.addValue("unknownInitErr", new ResultValue(ResultState.Failure));
                r.State = ResultState.Failure;
                r.Message = "--Error: An unknown error has occured during the initialisation of our Zaldabex warranty check!";
            }
            // This runs after the try/catch, so it reflects either the check's final State or the
            // Failure set by the catch.
            r.addValue("summary", new ResultValue(r.State));
            return r;
        }

        public bool no_arguments() {
            return (this.isParameterEmpty("selectedManu"));
        }
    }
}
