/*
 * Queries a PLC for its status and its inventory through two S7CON calls, and turns both answers
 * into one Result with per-check values, measurement values and a readable text report. The two
 * checks run in separate try blocks, so a failure in the status query still lets the inventory
 * query run, and each check only ever sets the shared result's State to Critical. Both checks
 * judge their return code against the same list of accepted codes, and the report text built up in
 * a StringBuilder is written to Message only at the end.
 */
using telviRel;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.OCC;
using System;
using System.Collections.Generic;
using System.Text;

namespace QuaneVex.Agents.SiemensSPSStatusAgent {
    public class SiemensSPSStatusFuncs {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SiemensSPSStatusAgent));

        /// <summary>
        /// Fills and returns the Result passed in by the caller; any State already on it stays
        /// unless a check sets it to Critical.
        /// </summary>
        public Result getSiemensSPSStatus(string plcType, string ip, string connectionDB, string wordUserAddr, string stringUserAddr, string positiveUserCodesRaw,  Result result) {
            StringBuilder msg = new StringBuilder();
            msg.AppendLine("Siemens SPS Status Overview");
            msg.AppendLine("---------------------------------------------------");


            // Joins type, address and two word addresses in the same data block with semicolons;
            // for example connDb "5", user code word "0" and text word "2" give
            // "T;H;DB5.DBW0;DB5.DBW2" for type T and host H.
            string fullAddrStr = plcType + ";" + ip + ";DB" + connectionDB + ".DBW" + wordUserAddr + ";DB" + connectionDB + ".DBW" + stringUserAddr;
            // Codes are later compared as strings, so a returned code of 0 counts as accepted only
            // if this list holds exactly "0".
            List<string> positiveUserCodes = OCCRemoteListParser.parseRemoteList(positiveUserCodesRaw);

            // Created before both queries so the later setValue calls have a container whichever
            // check gets that far.
            result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.Count);

            try {
                log4.Debug("Connection-String: " + fullAddrStr);
                Status_Result spsConnectionResult = S7CON.getSTATUS(fullAddrStr);

                ResultValue spsSummary = new ResultValue(ResultState.Unknown);
                // A true vStatus counts as a bad status and marks the whole result Critical.
                if (spsConnectionResult.vStatus) {
                    result.State = ResultState.Critical;
                    spsSummary.addValue("vStatus", ResultState.Critical);
                    msg.AppendLine("--ERROR: Status is BAD");
                }
                else {
                    spsSummary.addValue("vStatus", ResultState.Ok);
                    msg.AppendLine("--OK: Status is GOOD");
                }

                // Flag and return code are judged separately, so a good flag with an unlisted code
                // still makes the result Critical.
                if (!positiveUserCodes.Contains(spsConnectionResult.vCode.ToString())) {
                    result.State = ResultState.Critical;
                    spsSummary.addValue("vStatusCode", ResultState.Critical);
                    msg.AppendLine("--ERROR: Statuscode is " + spsConnectionResult.vCode.ToString());
                }
                else {
                    spsSummary.addValue("vStatusCode", ResultState.Ok);
                    msg.AppendLine("--OK: Statuscode is " + spsConnectionResult.vCode.ToString());
                }

                log4.Debug("UserCode: " + spsConnectionResult.vUserCode.ToString());
                log4.Debug("vUserText: " + spsConnectionResult.vUserText);

                msg.AppendLine("------User Code is " + spsConnectionResult.vUserCode.ToString());
                msg.AppendLine("------User text is " + spsConnectionResult.vUserText);
                // The raw code and user data are stored next to the Ok/Critical verdicts so the
                // receiver sees the actual values.
                spsSummary.addValue("vStatusCodeStr", spsConnectionResult.vCode);
                spsSummary.addValue("vUserCode", spsConnectionResult.vUserCode);
                spsSummary.addValue("vUserText", spsConnectionResult.vUserText);

                result.addValue("spsSum", spsSummary);

                // A failing setValue is swallowed here so it does not reach the outer catch and
                // mark the status check as unavailable.
                try {
                    result.MeasurementValues.setValue("StatusCode", spsConnectionResult.vCode);
                    result.MeasurementValues.setValue("UserCode", spsConnectionResult.vUserCode);
                } catch (Exception) { }
            } catch (Exception e) {
                log4.Error("Siemens SPS Status, in sps status", e);
                msg.AppendLine("--ERROR: Status information not available");
                result.State = ResultState.Critical;
                result.addValue("noStatus", new ResultValue(ResultState.Critical));
            }

            // Runs even when the status query threw; the inventory query is given only type and
            // ip, without data block addresses.
            try {
                msg.AppendLine();
                msg.AppendLine("Inventory Information");
                msg.AppendLine("----------------------------------");

                Inventory_Result inventoryResult = S7CON.getINVENTORY(plcType + ";" + ip);
                ResultValue spsInventory = new ResultValue(ResultState.Unknown);

                if (inventoryResult.vStatus) {
                    spsInventory.addValue("vStatus", ResultState.Critical);
                    result.State = ResultState.Critical;
                    msg.AppendLine("--ERROR: Inventory-Status is BAD");
                }
                else {
                    spsInventory.addValue("vStatus", ResultState.Ok);
                    msg.AppendLine("--OK: Inventory-Status is GOOD");
                }

                // Uses the same accepted-code list as the status check.
                if (!positiveUserCodes.Contains(inventoryResult.vCode.ToString())) {
                    result.State = ResultState.Critical;
                    spsInventory.addValue("vStatusCode", ResultState.Critical);
                    msg.AppendLine("--ERROR: Statuscode is " + inventoryResult.vCode.ToString());
                }
                else {
                    spsInventory.addValue("vStatusCode", ResultState.Ok);
                    msg.AppendLine("--OK: Statuscode is " + inventoryResult.vCode.ToString());
                }

                spsInventory.addValue("vStatusCodeStr", inventoryResult.vCode);
                spsInventory.addValue("inventoryText", inventoryResult.vInventoryText);
                msg.AppendLine("------Inventory text is " + inventoryResult.vInventoryText);

                result.addValue("inventory", spsInventory);
                try {
                    result.MeasurementValues.setValue("Inventory-StatusCode", inventoryResult.vCode);
                } catch (Exception) { }
            } catch (Exception e) {
                log4.Error("Siemens SPS Status, in sps inventory", e);
                msg.AppendLine("--ERROR: Inventory information not available");
                result.State = ResultState.Critical;
                result.addValue("noInventory", new ResultValue(ResultState.Critical));
            }

            // Set once after both checks, so the message holds both sections, including any error
            // lines.
            result.Message = msg.ToString();
            return result;
        }
    }
}
