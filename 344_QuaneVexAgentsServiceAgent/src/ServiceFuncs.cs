/*
 * Checks a list of Windows services against an expected state, optionally restarts stopped ones,
 * and writes the outcome into a shared `Result`. `getServiceInformation` parses the raw list. In
 * negative mode it replaces that list with every installed service not named in it, via
 * `notNegativServices`. It then probes each service, retries restarts through
 * `restartNotRunningServices`, and records per-service values. A `SensorDB` entry stores the names
 * restarted successfully on the previous run, so repeat restarts can be reported.
 * `GetFilteredServiceList` applies the same start-type filter to produce a list of controllers for
 * callers to read and close.
 */
using log4net;
using Newtonsoft.Json;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text;

namespace QuaneVex.Agents.ServiceAgent
{

    /// <summary>
    /// Holds no per-call state. Every list and counter lives inside `getServiceInformation`, so one
    /// instance can serve repeated calls.
    /// </summary>
    public class ServiceFuncs
    {
        /// <summary>
        /// The logger is named after `ServiceAgent`, so entries from here share the agent's log
        /// category.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ServiceAgent));

        /// <summary>
        /// Mutates the passed `result` (state, values, measurement values, `Message`) and returns
        /// that same object. `db` may be null, in which case restart history is neither read nor
        /// written.
        /// </summary>
        public Result getServiceInformation(String serviceListRaw, bool revertCheck, bool isVirtual, bool doServiceRestart, String filter, String serviceMode, Int32 retryCount, SensorDB db, Result result)
        {
            StringBuilder msg = new StringBuilder();
            msg.AppendLine("Service Overview");
            msg.AppendLine("---------------------------------");

            try
            {
                List<String> serviceList = OCCRemoteListParser.parseRemoteList(serviceListRaw);

                // Measurement values are created only when the caller has not already set them.
                if (result.MeasurementValues == null)
                    result.MeasurementValues = new MeasurementValues(serviceList.Count - 1, MeasurementUnit.Count);

                List<String> successfulServices = new List<String>();
                List<String> restartedServices = new List<String>();
                List<ResultValue> servList = new List<ResultValue>();

                // Counts services found in the expected state: running normally, or not running
                // when `revertCheck` is set. Services that are not found never add to it.
                int ACTIVESERVICES = 0;


                if (serviceMode.Equals("negative"))
                {
                    // Negative mode inverts the list. Every installed service that passes the
                    // filter and is not named in the list gets checked instead.
                    serviceList = notNegativServices(serviceList, filter);
                }

                foreach (String service in serviceList)
                {
                    // The `using` block disposes each controller after its values are recorded.
                    using (ServiceController sc = new ServiceController(service))
                    {
                        bool exist = false;
                        try
                        {
                            string test = sc.Status.ToString(); // Do nothing with the result. If an exception is thrown here, the service does not exist
                            exist = true;
                        }
                        catch (Exception)
                        {
                            exist = false;
                        }
                        ResultValue svcVal = null;

                        if (exist == false) // specific service does not exist on the system
                        {
                            // A missing service marks the whole result `Error`. Its value carries
                            // `notFound` but no `dispName` or `svcState`.
                            svcVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                            svcVal.addValue("notFound", 1);
                        }
                        else // service exists, Status is known
                        {
                            // `sc.Status` is cached until `Refresh`. If a restart fails on every
                            // pass, the service is added to `restartedServices` once per pass. For
                            // example, with `retryCount` 3 and three failures it is listed three
                            // times. A failure followed by a success lists it once in each list.
                            for (int i = 0; i < retryCount; i++)
                            {
                                // Restarts happen only in normal checking mode with restarting
                                // enabled. Once a pass sees `Running`, later passes do nothing.
                                if (revertCheck == false && doServiceRestart == true && (sc.Status != ServiceControllerStatus.Running))
                                {
                                    try
                                    {
                                        restartNotRunningServices(service);
                                        sc.Refresh();
                                        // `restartedServices` collects failed restarts. Only
                                        // services actually seen running after `Refresh` go to
                                        // `successfulServices`.
                                        if (sc.Status != ServiceControllerStatus.Running)
                                            restartedServices.Add(service);
                                        else
                                            successfulServices.Add(service);
                                    }
                                    catch (Exception e)
                                    {
                                        // Any exception from the start or the wait counts as a
                                        // failed restart and does not stop the loop.
                                        log4.Debug(String.Format("Could not restart service {0}, Reason {1}", sc, e.Message));
                                        restartedServices.Add(service);
                                    }
                                }
                            }

                            // A reverted check expects the service to be stopped, so `Running` is
                            // the error case and any other status counts as active.
                            if (revertCheck == true)
                            {
                                if (sc.Status == ServiceControllerStatus.Running)
                                {
                                    result.State = ResultState.Error;
                                    svcVal = new ResultValue(ResultState.Error);
                                    msg.AppendLine("--ERROR: The given service " + sc.DisplayName + " is running!");
                                }
                                else
                                {
                                    ACTIVESERVICES++;
                                    svcVal = new ResultValue(ResultState.Ok);
                                    msg.AppendLine("--OK: The given service " + sc.DisplayName + " is not running!");
                                }
                            }
                            else
                            {
                                if (sc.Status == ServiceControllerStatus.Running)
                                {
                                    svcVal = new ResultValue(ResultState.Ok);
                                    msg.AppendLine("--OK: The given service " + sc.DisplayName + " is running!");
                                    ACTIVESERVICES++;
                                }
                                else
                                {
                                    result.State = ResultState.Error;
                                    svcVal = new ResultValue(ResultState.Error);
                                    msg.AppendLine("--ERROR: The given service " + sc.DisplayName + " is not running!");
                                }
                            }
                            // `Status` here is the value cached by the probe or by the last
                            // `Refresh`.
                            svcVal.addValue("dispName", sc.DisplayName);
                            svcVal.addValue("svcState", sc.Status.ToString());
                        }
                        // Every entry, found or not, carries its requested name. Each one is also
                        // added to `servList`, which later drives the overview count.
                        svcVal.addValue("svcName", service);
                        servList.Add(svcVal);

                    }
                }


                // Emitted whenever `restartService` was supplied, even when restarting is
                // disabled.
                if (isVirtual)
                {
                    ResultValue svcRestartVal = null;

                    // Greater than zero only if at least one restart was attempted in this call.
                    if ((restartedServices.Count + successfulServices.Count) > 0)
                    {
                        // A single failed restart makes the whole restart section `Error`.
                        if (restartedServices.Count > 0)
                            svcRestartVal = new ResultValue(ResultState.Error);
                        else
                            svcRestartVal = new ResultValue(ResultState.Ok);

                        string succesfullRestartedServices = string.Empty;
                        // Case-insensitive, so stored names match current names regardless of
                        // casing.
                        HashSet<string> previousSuccessfullRestarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        if (db != null)
                        {
                            // The stored value is a JSON array of service names written at the end
                            // of a previous run.
                            succesfullRestartedServices = db.readFromDB("succesfullRestarts");
                            if (!string.IsNullOrWhiteSpace(succesfullRestartedServices))
                            {
                                try
                                {
                                    List<string> deserializedList = JsonConvert.DeserializeObject<List<string>>(succesfullRestartedServices);
                                    if (deserializedList != null)
                                    {
                                        previousSuccessfullRestarts = new HashSet<string>(deserializedList, StringComparer.OrdinalIgnoreCase);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Unreadable stored data is logged, and the comparison
                                    // proceeds with an empty history.
                                    log4.Error("Could not deserialize succesfullRestarts from DB.", ex);
                                }

                            }
                        }

                        // Lists services restarted successfully both now and on the previous
                        // recorded run. It is added only if there is at least one.
                        ResultValue restartedTwiceServices = new ResultValue(ResultState.Info);
                        int restartedTwiceServicesCount = 0;
                        foreach (string service in successfulServices)
                        {

                            ResultValue succRestItem = new ResultValue(ResultState.Info);
                            succRestItem.addValue("name", service);
                            svcRestartVal.addValue("succRestItems", succRestItem);

                            if (previousSuccessfullRestarts.Contains(service))
                            {
                                ResultValue startetTwiceItem = new ResultValue(ResultState.Info);
                                startetTwiceItem.addValue("name", service);
                                restartedTwiceServices.addValue("startetTwiceItems", startetTwiceItem);
                                restartedTwiceServicesCount++;
                            }
                        }

                        if (restartedTwiceServicesCount > 0)
                        {
                            restartedTwiceServices.addValue("count", restartedTwiceServicesCount);
                            result.addValue("restartedTwiceServices", restartedTwiceServices);
                        }

                        // Each failed attempt adds an item and forces the overall state to
                        // `Error`.
                        foreach (string service in restartedServices)
                        {
                            ResultValue failRestItem = new ResultValue(ResultState.Info);
                            failRestItem.addValue("name", service);
                            svcRestartVal.addValue("failRestItems", failRestItem);
                            result.State = ResultState.Error;
                        }
                    }
                    else
                    {
                        // With no restart attempts, the stored history is cleared, so the next run
                        // cannot report a repeat restart.
                        if (db != null)
                        {
                            db.deleteFromDB("succesfullRestarts");
                        }
                        // `Ok` when restarting was enabled and nothing needed it. `Info` when
                        // restarting was disabled.
                        if (doServiceRestart)
                        {
                            svcRestartVal = new ResultValue(ResultState.Ok);
                            svcRestartVal.addValue("noItems", 1);
                        }
                        else
                        {
                            svcRestartVal = new ResultValue(ResultState.Info);
                            svcRestartVal.addValue("noItems", 1);
                        }
                    }

                    // Counts attempts, not distinct services. With two failed passes and one
                    // success for the same service, the count is 3.
                    svcRestartVal.addValue("count", restartedServices.Count + successfulServices.Count);
                    result.addValue("restartedServices", svcRestartVal);

                    result.MeasurementValues.setValue("failed restarts", restartedServices.Count);
                    result.MeasurementValues.setValue("successfull restarts", successfulServices.Count);

                    // Overwrites the stored history with this run's successes. When every attempt
                    // failed, the previous history is left unchanged.
                    if (db != null && successfulServices.Count > 0)
                    {
                        db.saveInDB("succesfullRestarts", JsonConvert.SerializeObject(successfulServices));
                    }
                }

                // Skipped when no service was checked, for example when negative mode matched
                // nothing. In that case the result keeps its incoming state.
                if (servList.Count > 0)
                {
                    ResultValue svcOVVal = null;

                    // For example, 3 entries with 2 in the expected state gives `Error` and
                    // `succCnt` 2. Any not-found service also forces this branch.
                    if (ACTIVESERVICES != servList.Count)
                    {
                        result.State = ResultState.Error;
                        svcOVVal = new ResultValue(ResultState.Error);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(ResultState.Ok);
                    }
                    svcOVVal.addValue("succCnt", ACTIVESERVICES);
                    // Every per-service value is attached under `items` in the order the services
                    // were checked.
                    servList.ForEach(item =>
                    {
                        svcOVVal.addValue("items", item);
                    });

                    result.addValue("svcList", svcOVVal);
                    result.MeasurementValues.setValue("active services", ACTIVESERVICES);
                }
            }
            catch (Exception e)
            {
                // Values added before the exception remain in the result next to `unknownErr`.
                log4.Error("Service Agent, funcs", e);

                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                msg.AppendLine("--ERROR: No service information available!");

            }

            // Replaces any earlier `Message` on the result with the text built in this call.
            result.Message = msg.ToString();


            return result;
        }

        /// <summary>
        /// Returns open controllers that callers must close. `getRemoteData` closes each one after
        /// reading.
        /// </summary>
        public List<ServiceController> GetFilteredServiceList(String filter)
        {
            List<ServiceController> availableServices = new List<ServiceController>();

            try
            {
                // A lookup failure is logged and leaves whatever was collected so far.
                foreach (ServiceController sc in ServiceController.GetServices())
                {
                    try
                    {
                        // Matching is case-sensitive. `all` or an empty filter matches everything,
                        // `automatic` and `manual` match by start type, and any other text matches
                        // nothing. If reading one service's start type throws, only that service
                        // is skipped.
                        bool match = false;

                        // filter for serviceFilter
                        if (filter.Equals("all") || String.IsNullOrEmpty(filter))
                            match = true;
                        else
                        {
                            // service filter: all
                            if (filter.Equals("all") == false)
                            {
                                // service filter: automatic
                                if (filter.Equals("automatic") && (sc.StartType == ServiceStartMode.Automatic))
                                    match = true;
                                else if (filter.Equals("manual"))
                                    match = (sc.StartType == ServiceStartMode.Manual);
                                else
                                    match = false;
                            }
                            else
                                match = true;
                        }

                        if (match)
                            availableServices.Add(sc);
                    }
                    catch (Exception e)
                    {
                        // do nothing
                    }

                }
            }
            catch (Exception e)
            {
                // Returns the services gathered before the failure, possibly an empty list.
                log4.Error("ServiceAgent GetFilteredServiceList failed", e);
            }
            return availableServices;
        }

        /// <summary>
        /// Returns installed service names that pass `filter` and are absent from `negativeList`.
        /// The name comparison is case-sensitive.
        /// </summary>
        private List<String> notNegativServices(List<String> negativeList, String filter)
        {
            List<String> allFilteredSvc = new List<String>();
            try
            {
                // Unlike `GetFilteredServiceList`, an empty filter here matches nothing. Only
                // `all`, `automatic` or `manual` select services.
                foreach (ServiceController sc in ServiceController.GetServices())
                {
                    // Services whose start type cannot be read are skipped individually.
                    try
                    {

                        // service filter: all
                        bool match = false;

                        // filter for serviceFilter
                        if (filter.Equals("all") == false)
                        {

                            // service filter: automatic
                            if (filter.Equals("automatic") && (sc.StartType == ServiceStartMode.Automatic))
                                match = true;
                            else if (filter.Equals("manual"))
                                match = (sc.StartType == ServiceStartMode.Manual);
                            else
                                match = false;
                        }
                        else
                            match = true;


                        // inverted list of services which should be checked
                        if (match && (negativeList.Contains(sc.ServiceName) == false))
                            allFilteredSvc.Add(sc.ServiceName);
                    }
                    catch (Exception e)
                    {
                        // do nothing
                    }

                }
            }
            catch (Exception e)
            {
                log4.Error("ServiceAgent notNegatieServices failed", e);
            }
            // On a failure partway through, the names collected so far are returned.
            return allFilteredSvc;
        }

        /// <summary>
        /// Uses its own controller, so the caller must `Refresh` its controller to see the new
        /// status.
        /// </summary>
        private void restartNotRunningServices(String service)
        {
            // Each start attempt waits at most 30 seconds for `Running`.
            TimeSpan timeOut = TimeSpan.FromMilliseconds(30000);
            using (ServiceController sc = new ServiceController(service))
            {
                // A service already starting is left alone. If it has not reached `Running` by the
                // caller's `Refresh`, the caller counts it as a failed restart.
                if (!sc.Status.Equals(ServiceControllerStatus.Running) && !sc.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    sc.Start();
                    // On timeout `WaitForStatus` throws. The caller treats that as a failed
                    // restart.
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeOut);
                }
            }
        }

    }
}
