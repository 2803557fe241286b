/*
 * Runs a health check over an account's vehicles through TeslaAPI and builds both a structured
 * Result and a readable text report. getTeslaStatusInfo logs in, then walks every vehicle that
 * matches the selection. For each one it records base data such as ID, name, service flag,
 * software version and state. If the vehicle is online and not in service, it also grades battery,
 * lock, windows and speed limit against the caller's thresholds. Per-vehicle entries are collected
 * in two lists and attached after the loop, each list marked ERROR unless every entry succeeded.
 * Both methods log in on the shared TeslaAPI instance before asking it for vehicles, and both key
 * vehicles as "DisplayName|-|Id".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Text;

namespace QuaneVex.Agents.TeslaHealthAgent
{
    public class TeslaFuncs
    {
        /// <summary>
        /// Shared by both methods, each of which calls doLogin on it before querying vehicles.
        /// </summary>
        private TeslaAPI api = new TeslaAPI();
        /// <summary>
        /// Logger is created for typeof(TeslaHealthAgent), so these messages appear under the
        /// agent's logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(TeslaHealthAgent));

        /// <summary>
        /// Fills the passed-in result and returns it, with Message always set to the text report.
        /// An empty selection checks every vehicle, and a maxSpeedLimit of -1 skips speed grading.
        /// Exceptions are logged and turn the state to ERROR instead of escaping.
        /// </summary>
        public Result getTeslaStatusInfo(string email, string password, string selectedVehiclesRaw, int minBatteryLevel, int maxSpeedLimit, bool showLocation, Result result)
        {

            // Every branch below appends to this builder, and it becomes result.Message at the
            // end.
            StringBuilder curVehicleInfo = new StringBuilder();
            curVehicleInfo.AppendLine("Tesla Health Overview");
            curVehicleInfo.AppendLine("------------------------------------------------");

            // Starts empty so the later Count checks still work if parsing throws.
            List<string> selectedVehicles = new List<string>();

            try
            {
                // Parse given vehicles
                selectedVehicles = OCCRemoteListParser.parseRemoteList(selectedVehiclesRaw);

                // do login
                if (!api.doLogin(email, password))
                {
                    // ERROR here makes the vehicle phase skip; "credErr" marks the reason in the
                    // structured data.
                    result.State = ResultState.ERROR;

                    result.addValue("credErr", new ResultValue(ResultState.ERROR));
                    curVehicleInfo.AppendLine("--" + "ERROR: The login to the Tesla API has failed. Please make sure that all data is correct!");
                }

                // Created even after a failed login; battery levels of checked vehicles are added
                // to it later by display name.
                result.MeasurementValues = new MeasurementValues(minBatteryLevel, MeasurementUnit.PERCENT);

            }
            catch (Exception ex)
            {
                // Catches failures from selection parsing, login or building MeasurementValues;
                // the ERROR state then skips the vehicle phase.
                log4.Debug("Tesla Health agent, unknown init error", ex);
                result.State = ResultState.ERROR;
                curVehicleInfo.AppendLine("An unknown error has occured during the initialisation of our Tesla Health check!");
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }


            // The vehicle phase runs only while the state is still SUCCESS, i.e. as the caller
            // passed it in and not lowered by the init step.
            if (result.State == ResultState.SUCCESS)
            {

                try
                {

                    List<Vehicle> allVehicles = this.api.getAllVehicles();

                    // An account without vehicles ends with ERROR and "noVehicles", and no
                    // per-vehicle entries are attached.
                    if (allVehicles.Count == 0)
                    {
                        result.State = ResultState.ERROR;
                        result.addValue("noVehicles", new ResultValue(ResultState.ERROR));
                        curVehicleInfo.AppendLine("---" + "ERROR: No vehicles found! Please check if any vehicle is assigned to the given user!");
                    }
                    else
                    {

                        // Store all vehicles 
                        List<string> availVehicles = new List<string>();

                        // base vehicle data
                        List<ResultValue> baseOVVals = new List<ResultValue>();
                        // Counts checked vehicles whose state is online or asleep; compared with
                        // baseOVVals.Count after the loop.
                        int baseSuccC = 0;

                        // detailed vehicle data
                        List<ResultValue> detOVVals = new List<ResultValue>();
                        // Counts vehicles whose detailed checks all passed; compared with
                        // detOVVals.Count after the loop.
                        int detSuccC = 0;

                        // Count of selected vehicles
                        int availButIgnoredC = 0;

                        foreach (Vehicle curVehicle in allVehicles)
                        {
                            // The key, e.g. "Car A|-|42", must match selection entries exactly;
                            // getAllVehicles builds the same format, so remote lists and
                            // selections line up.
                            string curVehicleName = curVehicle.DisplayName + "|-|" + curVehicle.Id.ToString();
                            // Collects every account vehicle, selected or not, for the missing and
                            // ignored reports after the loop.
                            if (!availVehicles.Contains(curVehicleName))
                            {
                                availVehicles.Add(curVehicleName);
                            }

                            // Check if vehicle name is given in the selectedVehicles list ( not existing -> execute for all)
                            if (selectedVehicles.Count <= 0 || (selectedVehicles.Contains(curVehicleName)))
                            {

                                // Counts vehicles that matched the selection, or all vehicles when
                                // none was given; compared with the selection size after the loop.
                                availButIgnoredC += 1;

                                // Decides whether the detailed section runs for this vehicle; it
                                // stays false unless the vehicle is online and not in service.
                                bool isAvailable = false;

                                Vehicle tmpVehicle = curVehicle;
                                if (curVehicle.State == "online" && !curVehicle.InService)
                                {
                                    // ignore vehicles in service
                                    isAvailable = true;
                                }
                                else
                                {
                                    // Vehicles that are not online, or are in service, go through
                                    // wakeUpAndUpdateVehicle before availability is tested again.
                                    tmpVehicle = api.wakeUpAndUpdateVehicle(tmpVehicle);
                                    if (curVehicle.State == "online" && !curVehicle.InService)
                                    {
                                        // ignore vehicles in service
                                        isAvailable = true;
                                    }
                                }

                                // Runs before any DetailedState field is read below.
                                api.updateVehicleStateData(curVehicle);

                                bool detailedCheck = false;

                                // Only a parked vehicle gets battery, lock and window grading;
                                // otherwise those are reported as NOINFORMATION. The speed limit
                                // is graded either way.
                                if (curVehicle.DetailedState.Speed == -1 && curVehicle.DetailedState.ShiftState == -1)
                                {
                                    // -1 indicates that parking is active
                                    detailedCheck = true;
                                }


                                // The entry itself stays NOINFORMATION; its "baseState" value
                                // carries success or error.
                                ResultValue baseOv = new ResultValue(ResultState.NOINFORMATION);
                                baseOv.addValue("id", curVehicle.Id);
                                baseOv.addValue("dispName", curVehicle.DisplayName);
                                curVehicleInfo.AppendLine("---" + "ID: " + curVehicle.Id.ToString());
                                curVehicleInfo.AppendLine("---" + "Display Name: " + curVehicle.DisplayName);

                                if (curVehicle.InService)
                                {
                                    // "inService" is added only when true, so its absence means
                                    // not in service.
                                    baseOv.addValue("inService", 1);
                                    curVehicleInfo.AppendLine("---" + "In service: Yes");
                                }
                                else
                                {
                                    curVehicleInfo.AppendLine("---" + "In service: No");
                                }

                                baseOv.addValue("swVers", curVehicle.SoftwareVersion);
                                curVehicleInfo.AppendLine("---" + "SW-Version: " + curVehicle.SoftwareVersion);
                                // Driven distance goes into the structured data only, not into the
                                // report text.
                                baseOv.addValue("drivenKM", curVehicle.DetailedState.DrivenKM);

                                // "online" and "asleep" count as healthy; any other state sets
                                // ERROR for the whole result.
                                if (curVehicle.State == "online" || curVehicle.State == "asleep")
                                {
                                    baseSuccC += 1;
                                    baseOv.addValue("baseState", ResultState.SUCCESS);
                                    curVehicleInfo.AppendLine("---" + "OK: State is " + curVehicle.State);
                                }
                                else
                                {
                                    curVehicleInfo.AppendLine("---" + "Error: State is " + curVehicle.State);
                                    result.State = ResultState.ERROR;
                                    baseOv.addValue("baseState", ResultState.ERROR);
                                }

                                baseOv.addValue("baseStateStr", curVehicle.State);
                                // Every checked vehicle gets a base entry, whether or not it is
                                // available for detailed checks.
                                baseOVVals.Add(baseOv);





                                // Detailed entries exist only for available vehicles, so detOVVals
                                // can be shorter than baseOVVals.
                                if (isAvailable)
                                {

                                    // Set by any failed detailed check for this vehicle; it keeps
                                    // the vehicle out of detSuccC.
                                    bool cErr = false;

                                    ResultValue detRes = new ResultValue();
                                    detRes.addValue("id", curVehicle.Id);
                                    detRes.addValue("dispName", curVehicle.DisplayName);

                                    // Parse and prepare location url => important exception handling because location is not always available
                                    if (showLocation)
                                    {
                                        // Errors while reading the location are swallowed, so the
                                        // entry just lacks "location" and its state is unchanged.
                                        try
                                        {
                                            detRes.addValue("location", curVehicle.Location.MapsUrl);
                                        }
                                        catch (Exception) { }
                                    }


                                    // battery level
                                    if (detailedCheck)
                                    {
                                        // Strict comparison: with minimum 20, a level of 20 passes
                                        // and 19 fails.
                                        if (curVehicle.DetailedState.BatteryLevel < minBatteryLevel)
                                        {
                                            cErr = true;
                                            result.State = ResultState.ERROR;
                                            detRes.addValue("batState", ResultState.ERROR);
                                            curVehicleInfo.AppendLine("------" + "Error: Battery level is " + curVehicle.DetailedState.BatteryLevel.ToString() + "%");
                                        }
                                        else
                                        {
                                            detRes.addValue("batState", ResultState.SUCCESS);
                                            curVehicleInfo.AppendLine("------" + "OK: Battery level is " + curVehicle.DetailedState.BatteryLevel.ToString() + "%");
                                        }
                                    }
                                    else
                                    {
                                        // info only - no state
                                        detRes.addValue("batState", ResultState.NOINFORMATION);
                                        // A vehicle that is not parked only shows its level as
                                        // INFO, which does not affect the state.
                                        curVehicleInfo.AppendLine("------" + "INFO: Battery level is " + curVehicle.DetailedState.BatteryLevel.ToString() + "%");
                                    }


                                    // Append battery level as service data
                                    result.MeasurementValues.setValue("Battery " + curVehicle.DisplayName, curVehicle.DetailedState.BatteryLevel);

                                    detRes.addValue("batLevel", curVehicle.DetailedState.BatteryLevel);
                                    detRes.addValue("remKM", curVehicle.DetailedState.BatteryRangeInKM);

                                    // IsLocked
                                    if (detailedCheck)
                                    {
                                        // "isLocked" is only added when the car is locked; failure
                                        // is carried by "lockedState".
                                        if (!curVehicle.DetailedState.IsLocked)
                                        {
                                            cErr = true;
                                            result.State = ResultState.ERROR;
                                            detRes.addValue("lockedState", ResultState.ERROR);
                                            curVehicleInfo.AppendLine("------" + "ERROR: Car is NOT locked");
                                        }
                                        else
                                        {
                                            detRes.addValue("isLocked", 1);
                                            detRes.addValue("lockedState", ResultState.SUCCESS);
                                            curVehicleInfo.AppendLine("------" + "OK: Car is locked");
                                        }

                                        // Same pattern for windows: "allWindowsClosed" appears
                                        // only on success.
                                        if (!curVehicle.DetailedState.AllWindowsLocked)
                                        {
                                            cErr = true;
                                            result.State = ResultState.ERROR;
                                            detRes.addValue("windowsState", ResultState.ERROR);
                                            curVehicleInfo.AppendLine("------" + "ERROR: At least one window is opened");
                                        }
                                        else
                                        {
                                            detRes.addValue("allWindowsClosed", 1);
                                            detRes.addValue("windowsState", ResultState.SUCCESS);
                                            curVehicleInfo.AppendLine("------" + "OK: All windows are closed");
                                        }
                                    }
                                    else
                                    {
                                        // Lock and windows are not evaluated while the vehicle is
                                        // not parked.
                                        detRes.addValue("lockedState", ResultState.NOINFORMATION);
                                        detRes.addValue("windowsState", ResultState.NOINFORMATION);
                                    }



                                    // SpeedLimit
                                    if (maxSpeedLimit != -1)
                                    {
                                        bool speedErr = false;
                                        // An inactive speed limit mode fails regardless of the
                                        // configured maximum.
                                        if (curVehicle.DetailedState.SpeedLimitMode == false)
                                        {
                                            speedErr = true;
                                            curVehicleInfo.AppendLine("------" + "Error: Speed Limit Mode is not active");
                                            detRes.addValue("speedModeIsActive", 0);
                                        }
                                        else
                                        {
                                            curVehicleInfo.AppendLine("------" + "OK: Speed Limit Mode is active");
                                            detRes.addValue("speedModeIsActive", 1);
                                            detRes.addValue("speedLimit", curVehicle.DetailedState.MaxSpeedLimitKMH);
                                            // The vehicle fails only above the maximum: with
                                            // maximum 120, a limit of 130 fails and 120 passes.
                                            if (curVehicle.DetailedState.MaxSpeedLimitKMH > maxSpeedLimit)
                                            {
                                                curVehicleInfo.AppendLine("------" + "Error: Current max speed limit is " + curVehicle.DetailedState.MaxSpeedLimitKMH + "Km/h");
                                                speedErr = true;
                                            }
                                            else
                                            {
                                                curVehicleInfo.AppendLine("------" + "OK: Current max speed limit is " + curVehicle.DetailedState.MaxSpeedLimitKMH + "Km/h");
                                            }
                                        }

                                        if (speedErr)
                                        {
                                            cErr = true;
                                            result.State = ResultState.ERROR;
                                            detRes.addValue("speedState", ResultState.ERROR);
                                        }
                                        else
                                        {
                                            detRes.addValue("speedState", ResultState.SUCCESS);
                                        }
                                    }
                                    else
                                    {
                                        detRes.addValue("speedState", ResultState.NOINFORMATION);
                                    }


                                    // Location problems never set cErr, so they do not affect
                                    // detSuccC.
                                    if (!cErr)
                                    {
                                        detSuccC += 1;
                                    }


                                    detOVVals.Add(detRes);

                                }

                            }

                        }

                        // Example: three base entries with two online or asleep gives succCnt 2
                        // and ERROR. All entries are added under the same "items" key.
                        if (baseOVVals.Count > 0)
                        {
                            ResultValue baseOVVal = null;
                            if (baseSuccC != baseOVVals.Count)
                            {
                                result.State = ResultState.ERROR;
                                baseOVVal = new ResultValue(ResultState.ERROR);
                            }
                            else
                            {
                                baseOVVal = new ResultValue(ResultState.SUCCESS);
                            }

                            baseOVVal.addValue("succCnt", baseSuccC);

                            baseOVVals.ForEach(item => baseOVVal.addValue("items", item));
                            result.addValue("vehicles", baseOVVal);
                        }

                        // The same rule applies to detailed entries; this block is skipped when no
                        // vehicle was available.
                        if (detOVVals.Count > 0)
                        {

                            ResultValue detOVVal = null;

                            if (detSuccC != detOVVals.Count)
                            {
                                result.State = ResultState.ERROR;
                                detOVVal = new ResultValue(ResultState.ERROR);
                            }
                            else
                            {
                                detOVVal = new ResultValue(ResultState.SUCCESS);
                            }

                            detOVVal.addValue("succCnt", detSuccC);

                            detOVVals.ForEach(item => detOVVal.addValue("items", item));

                            result.addValue("vehiclesDet", detOVVal);

                        }


                        // Check job selection integrity (all given jobs found - only "information" resultstate available due to label restrictions)
                        StringBuilder ignoredVehicles = new StringBuilder();
                        // The selection is checked only when one was given; otherwise every
                        // vehicle was checked and nothing is missing or ignored.
                        if (selectedVehicles.Count > 0)
                        {

                            // Example: a selection of two keys where only one exists on the
                            // account gives a matched count of 1, not 2, so the result is ERROR.
                            // Each selection key not found among account vehicles is reported as
                            // "missVehInfo".
                            if (availButIgnoredC != selectedVehicles.Count)
                            {
                                result.State = ResultState.ERROR;
                                curVehicleInfo.AppendLine("");
                                curVehicleInfo.AppendLine("---" + "Error: Selection of jobs is faulty.. Please recheck your selection. "
                                    + Environment.NewLine + " --------Missing jobs found: ");
                                result.addValue("missJobHead", new ResultValue(ResultState.ERROR));
                                foreach (string curSel in selectedVehicles)
                                {
                                    if (!availVehicles.Contains(curSel))
                                    {
                                        ResultValue missVeh = new ResultValue(ResultState.ERROR);
                                        missVeh.addValue("name", curSel);
                                        result.addValue("missVehInfo", missVeh);
                                        curVehicleInfo.AppendLine("-----------" + "Vehicle: " + curSel);
                                    }
                                }
                            }

                            // Account vehicles outside the selection are listed as NOINFORMATION
                            // "ignVehInfo" and do not change the state.
                            foreach (string curAvail in availVehicles)
                            {
                                if (!selectedVehicles.Contains(curAvail))
                                {
                                    ResultValue ignVeh = new ResultValue(ResultState.NOINFORMATION);
                                    ignVeh.addValue("name", curAvail);
                                    result.addValue("ignVehInfo", ignVeh);
                                    ignoredVehicles.AppendLine("-----------" + "Vehicle: " + curAvail);
                                }
                            }

                        }



                        // The ignored section is written only when at least one vehicle was
                        // skipped.
                        if (!String.IsNullOrEmpty(ignoredVehicles.ToString()))
                        {
                            curVehicleInfo.AppendLine();
                            curVehicleInfo.AppendLine("--" + "Info: jobs that are ignored due to your selection");
                            curVehicleInfo.AppendLine(ignoredVehicles.ToString());
                        }

                    }

                }
                catch (Exception ex)
                {
                    // Entry lists are attached only after the loop, so a throw inside it leaves
                    // them unattached. The report text and any state set so far are kept.
                    log4.Debug("Tesla Health agent, unknown error", ex);
                    result.State = ResultState.ERROR;
                    curVehicleInfo.AppendLine("An unknown error has occured during the execution of our Tesla Health check!");
                    result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                }
            }


            // Set on every path, including login failure, so the report always reaches the caller.
            result.Message = curVehicleInfo.ToString();

            return result;
        }


        /// <summary>
        /// Maps each "DisplayName|-|Id" key to the vehicle's state string. The first vehicle wins
        /// on a duplicate key. The result is empty when login fails or anything throws, which is
        /// only logged.
        /// </summary>
        public Dictionary<string, string> getAllVehicles(string email, string password)
        {

            Dictionary<string, string> vehicles = new Dictionary<string, string>();

            try
            {
                // do login
                if (api.doLogin(email, password))
                {
                    foreach (Vehicle curVehicle in api.getAllVehicles())
                    {
                        string curVehicleName = curVehicle.DisplayName + "|-|" + curVehicle.Id.ToString();
                        if (!vehicles.ContainsKey(curVehicleName))
                        {
                            vehicles.Add(curVehicleName, curVehicle.State);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Tesla Health agent, remote error", e);
            }

            return vehicles;
        }

    }

}
