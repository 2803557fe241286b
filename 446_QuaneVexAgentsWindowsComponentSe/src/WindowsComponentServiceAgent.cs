/*
 * Checks the response times of COM+ component services against a millisecond limit and reports a
 * state for each selected component. The agent's execute reads its parameters and passes them to
 * WindowsCSFuncs.getWindowsCSInformation. That method gets its data from getAllComponentServices,
 * which writes an embedded checker executable to a data folder, runs it and reads the JSON file it
 * leaves behind as COMPlusObject instances. getRemoteData uses the same list to offer every
 * component's response time under a "package\name" key, the same format the selectedCS entries
 * must match. Exceptions are logged and turned into Critical states rather than passed on.
 */
using log4net;
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.WindowsComponentServiceAgent
{

    [DataTypes.Agents.Agent("WindowsComponentServiceAgent", "B674BD8D-7A4A-4E40-81CE-5BB3160F6CBA", true, Author = "Sample Author", Version = "6.0.0.0", CreateDate = "11.08.2023", Category = "Operating System")]
    public class WindowsComponentServiceAgent : GenericAgent
    {
        /// <summary>
        /// Shared by all agent instances; the helper class below logs under this same type name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WindowsComponentServiceAgent));
        /// <summary>
        /// Keeps no state between calls, so every execute or getRemoteData call launches the
        /// checker again.
        /// </summary>
        WindowsCSFuncs funcs = new WindowsCSFuncs();

        public override Result execute()
        {
            // Starts the result that every path below returns; getWindowsCSInformation receives
            // this object and fills it in.
            Result result = new Result("main", 100, Guid);

            // Takes effect only when the parameter is present but not a valid integer, because
            // no_arguments already stops the check when it is empty.
            int maxResponseTimeMs = 15000000;

            try
            {
                // Without both required parameters the check reports Unknown and returns at once,
                // so no summary value is added on this path.
                if (no_arguments())
                {
                    result.State = ResultState.Unknown;
                    return result;
                }

                #region GET PARAMETERS

                //--maxResponseTimeMs
                try
                {
                    if (!isParameterEmpty("maxResponseTimeMs"))
                    {
                        // A non-numeric value such as "abc" makes int.Parse throw; the empty catch
                        // keeps the default.
                        maxResponseTimeMs = int.Parse(Parameter["maxResponseTimeMs"]);
                    }
                }
                catch (Exception) { }
                //--selectedCS
                string selectedCSRaw = String.Empty;
                try
                {
                    if (!isParameterEmpty("selectedCS"))
                    {
                        selectedCSRaw = Parameter["selectedCS"];
                    }
                }
                catch (Exception) { }

                //--ignoreOfflineServices
                bool ignoreOfflineServices = false;
                if (!isParameterEmpty("ignoreOfflineServices"))
                {
                    // Unlike the other parameters this parse has no local catch, so a value such
                    // as "yes" reaches the outer catch and makes the whole result Critical.
                    ignoreOfflineServices = bool.Parse(Parameter["ignoreOfflineServices"]);
                }
                #endregion

                result = funcs.getWindowsCSInformation(selectedCSRaw, maxResponseTimeMs, ignoreOfflineServices, result);
            
            }//Huge catch
            catch (Exception ex)
            {
                // Reached only by failures outside getWindowsCSInformation, which catches its own
                // errors.
                log4.Error("-- Windows Component Service unknown error", ex);

                result.Message = "--Error: An unknown error occured during the initialisation of our Windows Component Service health";

                ResultValue errVal = new ResultValue(ResultState.Critical);
                result.addValue("unknownInitErr", errVal);
                result.State = ResultState.Critical;
            }

            // Adds a summary value carrying the final state, whether that came from the check or
            // from the catch above.
            ResultValue resultVal = new ResultValue(result.State);
            result.addValue("summary", resultVal);

            return result;
        }

        private bool no_arguments()
        {
            // Both parameters are required; ignoreOfflineServices is optional and defaults to
            // false.
            return isParameterEmpty("selectedCS") || isParameterEmpty("maxResponseTimeMs");
        }


        /// <summary>
        /// Lists all components the checker finds, not only the selected ones, so it can be used to
        /// pick the selectedCS entries.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();

            try
            {
                List<COMPlusObject> toVisit = funcs.getAllComponentServices();

                if (toVisit.Count == 0)
                {
                    remoteData.setError("No component services found!");
                }
                else
                {
                    foreach (COMPlusObject cS in toVisit)
                    {
                        // Builds the same "package\name" key that getWindowsCSInformation compares
                        // against the selection.
                        string componentIndentifier = cS.Package + "\\" + cS.Name;
                        remoteData.addValue(componentIndentifier, cS.ResponseTime.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Windows Component Services , getRemoteData", e);
                remoteData.setError("Could not get componenten services!");
            }

            return remoteData;
        }
    }

    public class WindowsCSFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WindowsComponentServiceAgent));

        /// <summary>
        /// Only ever sets result.State to Critical; when nothing fails, the state stays as it was
        /// on entry. The text report built in sb becomes result.Message at the end.
        /// </summary>
        public Result getWindowsCSInformation(string selectedCSRaw, int maxResponseTimeMs, bool ignoreOfflineServices, Result result)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Windows Component Service Overview");
            sb.AppendLine("-------------------------------------------------");

            // Splits the raw selection into identifiers that must match "package\name" exactly,
            // since List.Contains compares strings case-sensitively.
            List<string> selectedCS = Helpers.OCC.OCCRemoteListParser.parseRemoteList(selectedCSRaw);

            // Sets the limit on the measurement values; each selected component's response time is
            // added to them inside the loop.
            result.MeasurementValues = new MeasurementValues(maxResponseTimeMs, DataTypes.Enums.MeasurementUnit.Milisecond);
            try
            {
                List<COMPlusObject> toVisit = getAllComponentServices();

                if (toVisit.Count == 0)
                {
                    result.State = ResultState.Critical;
                    sb.AppendLine("--ERROR: No component services found!");
                    result.addValue("noComps", new ResultValue(ResultState.Critical));
                }
                else
                {
                    //Count of how many CS have been selected for monitoring
                    int visitedCSCount = 0; 

                    /*
                     * 1. Check all available CS and check if they are being monitored
                     * 2. If so, add them + info into resultValue as a list
                     */

                    //CS = ComponentService
                    int succCSCount = 0;
                    // Collects every identifier the checker reported, selected or not, once each;
                    // the missing-selection check below uses it.
                    List<string> usedComponents = new List<string>();
                    List<ResultValue> csOV = new List<ResultValue>();

                    // Each entry whose identifier is selected gets one ResultValue in csOV, and
                    // succCSCount counts the Ok and Info ones.
                    foreach (COMPlusObject cS in toVisit)
                    {
                        string componentIndentifier = cS.Package + "\\" + cS.Name;

                        if (!usedComponents.Contains(componentIndentifier))
                        {
                            usedComponents.Add(componentIndentifier);
                        }

                        if (selectedCS.Contains(componentIndentifier))
                        {
                            visitedCSCount++;
                            ResultValue valueRV = null;

                            log4.Debug("ignoreoffline: " + ignoreOfflineServices.ToString());

                            // UInt32.MaxValue is taken as the response time of an offline
                            // component; with ignoreOfflineServices set it counts as a success
                            // with state Info instead of failing the limit.
                            if (ignoreOfflineServices && cS.ResponseTime == UInt32.MaxValue)
                            {
                                succCSCount++;
                                valueRV = new ResultValue(ResultState.Info);
                                sb.AppendLine("--INFO: " + componentIndentifier + " response time is " + cS.ResponseTime.ToString() + "ms");
                            }
                            else if (cS.ResponseTime > maxResponseTimeMs)
                            {
                                result.State = ResultState.Critical;
                                valueRV = new ResultValue(ResultState.Critical);
                                sb.AppendLine("--ERROR: " + componentIndentifier + " response time is " + cS.ResponseTime.ToString() + "ms");
                            }
                            else
                            {
                                succCSCount++;
                                valueRV = new ResultValue(ResultState.Ok);
                                sb.AppendLine("--OK: " + componentIndentifier + " response time is " + cS.ResponseTime.ToString() + "ms");
                            }

                            //Info values separated

                            valueRV.addValue("component", cS.Name);
                            valueRV.addValue("package", cS.Package);
                            valueRV.addValue("pid", (int)cS.PID);
                            // Casting to long keeps the full unsigned range of the response time.
                            valueRV.addValue("responseTime", (long)cS.ResponseTime);

                            result.MeasurementValues.setValue(componentIndentifier, cS.ResponseTime);
                            csOV.Add(valueRV);
                        }
                    }

                    if (csOV.Count > 0)
                    {
                        ResultValue csOVVal = null;
                        // Any Critical item makes the group Critical; for example 3 selected items
                        // with 2 successes give succCnt 2 and state Critical.
                        if (succCSCount != csOV.Count)
                        {
                            result.State = ResultState.Critical;
                            csOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            csOVVal = new ResultValue(ResultState.Ok);
                        }

                        csOVVal.addValue("succCnt", succCSCount);
                        // Every item goes under the same "items" key of the group value.
                        csOV.ForEach(item => csOVVal.addValue("items", item));
                        result.addValue("componentServices", csOVVal);
                    }
                    else
                    {
                        // Components were found, but none of them matched the selection.
                        result.State = ResultState.Critical;
                        sb.AppendLine("--ERROR: No (selected) component services found!");
                        result.addValue("noComps", new ResultValue(ResultState.Critical));
                    }

                    //Test for error in selecting the service
                    if(!ignoreOfflineServices && visitedCSCount != selectedCS.Count)
                    {
                        result.State = ResultState.Critical;
                        sb.AppendLine("");
                        sb.AppendLine("---Error: Selection of component services is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing CS found: ");
                        result.addValue("missCSHead", new ResultValue(ResultState.Critical));

                        foreach(string selectedStr in selectedCS)
                        {
                            if (!usedComponents.Contains(selectedStr))
                            {
                                ResultValue missCSVal = new ResultValue(ResultState.Critical);
                                missCSVal.addValue("name", selectedStr);
                                result.addValue("missCSInfo", missCSVal);
                                sb.AppendLine("-----------Component service: " + selectedStr);
                            }  
                        }
                    }
                }
            }//Second catch
            catch (Exception ex)
            {
                log4.Error("-- Windows Component Service unknown error", ex);

                // This message is replaced by the report text set after the catch, so the error
                // shows in the result through the unknownErr value and the state.
                result.Message = "--Error: An unknown error occured during the execution of our Windows Component Service health";

                ResultValue errVal = new ResultValue(ResultState.Critical);
                result.addValue("unknownErr", errVal);
                result.State = ResultState.Critical;
            }
            // Assigned on both the normal and the exception path, so the message always holds the
            // report built so far.
            result.Message = sb.ToString();

            return result;
        }

        /// <summary>
        /// Returns an empty list when the checker leaves no JSON file, which callers report as "no
        /// component services found".
        /// </summary>
        public List<COMPlusObject> getAllComponentServices()
        {
            List<COMPlusObject> toVisit = new List<COMPlusObject>();

            // Creates the data folder if needed so that both the executable and its JSON output
            // have a place to go.
            string csDataFolder = Utilities.PathTools.getDataFolder("CS");
            if (!System.IO.Directory.Exists(csDataFolder))
                System.IO.Directory.CreateDirectory(csDataFolder);

            string tempCSInfoPath = System.IO.Path.Combine(csDataFolder, "CSData.json");

            string csCheckerPath = System.IO.Path.Combine(csDataFolder, "SEWindowsComponentServiceChecker.exe");
            
            //Always write the .exe because of updates
            var bytes = Utilities.StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().
                                    GetManifestResourceStream("QuaneVex.Agents.WindowsComponentServiceAgent.SEWindowsComponentServiceChecker.exe"));
            // FileMode.Create truncates any existing file, so the written executable is exactly
            // the embedded one.
            using (var fs = new System.IO.FileStream(csCheckerPath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
            {
                fs.Write(bytes, 0, bytes.Length);
            }

            // Remove output of an earlier run so only data written by this run is read below.
            if (System.IO.File.Exists(tempCSInfoPath))
                System.IO.File.Delete(tempCSInfoPath);

            if (System.IO.File.Exists(csCheckerPath))
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo = new System.Diagnostics.ProcessStartInfo(csCheckerPath);
                // The checker starts directly, without the shell and without a window; its output
                // is read only through the JSON file.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // Waits at most 25 seconds; if the helper is still running, the JSON file read
                // below may be missing or partly written.
                process.WaitForExit(25000);
            }

            if (System.IO.File.Exists(tempCSInfoPath))
            {
                string json = Utilities.FileTools.ReadAllText(tempCSInfoPath);
                log4.Debug("CS: " + json);
                // The JSON must be an array of objects whose fields match COMPlusObject's public
                // field names.
                toVisit = Newtonsoft.Json.JsonConvert.DeserializeObject<List<COMPlusObject>>(json);
            }

            return toVisit;
        }


    }

    /// <summary>
    /// Holds one component as reported by the checker; the public fields and the parameterless
    /// constructor let Json.NET fill it.
    /// </summary>
    public class COMPlusObject
    {
        public string Name;

        public string Package;

        public uint PID;

        /// <summary>
        /// Milliseconds, as the report text shows; UInt32.MaxValue stands for an offline component
        /// in the checks above.
        /// </summary>
        public uint ResponseTime;

        public uint Objects;

        public COMPlusObject()
        {
        }

        /// <summary>
        /// Takes the package before the component name, the reverse of the field order above.
        /// </summary>
        public COMPlusObject(string _packageName, string _componentName, uint _pid, uint _responseTime, uint _objects)
        {
            this.Package = _packageName;
            this.Name = _componentName;
            this.PID = _pid;
            this.ResponseTime = _responseTime;
            this.Objects = _objects;
        }
    }
}
