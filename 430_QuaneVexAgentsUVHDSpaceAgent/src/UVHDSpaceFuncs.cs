/*
 * Finds user-disk and profile volumes through a WMI query and grades each one's free space against
 * a threshold. getUVHDs runs the query and builds one UVHD per volume. It names each volume by its
 * label, except that a volume labelled User Disk takes its WMI Name instead. getUVHDSpaceInfo
 * filters those volumes through an include or exclude list and compares free space either as a
 * percentage of capacity or as an absolute size. It then writes per-volume values, a text report
 * and any failure state into the caller's Result. The class keeps no state, so each call queries
 * WMI again.
 */
using log4net;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;

namespace QuaneVex.Agents.UVHDSpaceAgent
{
    public class UVHDSpaceFuncs
    {
        /// <summary>
        /// The logger uses the agent's type, so these messages appear under the same logger as
        /// UVHDSpaceAgent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UVHDSpaceAgent));
        /// <summary>
        /// Matches volumes labelled exactly User Disk, labels starting with Profile- or O365-, and
        /// labels ending in -HV-Disk1. In WQL LIKE patterns, % matches any run of characters.
        /// </summary>
        private const string LIST_UVHD = "Select Name,Label,FreeSpace,Capacity from Win32_Volume where Label = 'User Disk' or Label like 'Profile-%' or Label like 'O365-%' or Label like '%-HV-Disk1'";


        /// <summary>
        /// selectedUVHDsRAW is parsed into a list of names. uvhSelMode "positive" makes that list
        /// an include list, and any other value makes it an exclude list. minFreeSpaceRAW is either
        /// number|% or a size string for GenericUnit. The passed Result is changed and returned.
        /// This method only ever sets its state to Failed, so the caller's initial state stands
        /// when every check passes.
        /// </summary>
        public Result getUVHDSpaceInfo(string selectedUVHDsRAW, string uvhSelMode, string minFreeSpaceRAW, bool notifyZeroUVHD, Result result)
        {
            StringBuilder resultMessage = new StringBuilder();
            resultMessage.AppendLine("UVHD Space Overview");
            resultMessage.AppendLine("----------------------------------------");
            // Parse our UVHD selection
            List<string> selectedUVHDsList = OCCRemoteListParser.parseRemoteList(selectedUVHDsRAW);

            // The list is parsed before this try, so a failure while parsing it reaches the
            // caller's catch instead of the handler below.
            try
            {
                var uvhds = this.getUVHDs();
                if (uvhds.Count == 0)
                {
                    // With no volumes found, notifyZeroUVHD decides between a failed check and an
                    // informational note.
                    if (notifyZeroUVHD)
                    {
                        result.State = ResultState.Failed;
                        result.addValue("noUVHDs", new ResultValue(ResultState.Failed));
                        resultMessage.AppendLine("--ERROR: No UVHDs found!");
                    }
                    else
                    {
                        result.addValue("noUVHDs", new ResultValue(ResultState.Info));
                        resultMessage.AppendLine("--INFO: No UVHDs found!");
                    }
                    
                }
                else
                {
                    bool percentage = false;
                    int minFreeSpacePerc = 10;
                    GenericUnit minFreeSpaceGU = null;
                    // A % anywhere in the text selects percentage mode, and the number before the
                    // first pipe becomes the threshold: "10|%" gives 10. Text that contains % but
                    // no pipe throws here and is reported through the catch below.
                    if (minFreeSpaceRAW.Contains("%"))
                    {
                        percentage = true;
                        minFreeSpacePerc = int.Parse(minFreeSpaceRAW.Substring(0, minFreeSpaceRAW.IndexOf("|")));
                    }
                    else
                    {
                        // Otherwise the whole text goes to GenericUnit, and that unit becomes the
                        // display unit for every volume.
                        minFreeSpaceGU = new GenericUnit(minFreeSpaceRAW.ToString());
                    }

                    // Collects every found name, whether selected or not, so the missing and
                    // ignored reports below can be compared against it. The Contains check keeps
                    // duplicate names out.
                    List<string> uvhdNames = new List<string>();
                    // checkedCount counts the volumes that passed the selection filter;
                    // succedCount counts those that also met the threshold.
                    int succedCount = 0, checkedCount = 0;
                    List<ResultValue> ovUVHDs = new List<ResultValue>();
                    foreach (UVHD uvhd in uvhds)
                    {
                        if (!uvhdNames.Contains(uvhd.Name))
                        {
                            uvhdNames.Add(uvhd.Name);
                        }
                        // An empty selection list checks every volume. Otherwise, positive mode
                        // keeps only the listed names, and any other mode skips them.
                        if (selectedUVHDsList.Count > 0)
                        {
                            if (uvhSelMode == "positive")
                            {
                                if (!selectedUVHDsList.Contains(uvhd.Name))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (selectedUVHDsList.Contains(uvhd.Name))
                                {
                                    continue;
                                }
                            }
                        }
                        checkedCount++;
                        GenericUnit freeSpace = new GenericUnit((long)uvhd.FreeSpace, MeasurementUnit.Byte);
                        GenericUnit capacity = new GenericUnit((long)uvhd.Capacity, MeasurementUnit.Byte);
                        // Free space as a percentage of capacity, rounded to one decimal: 25 GB
                        // free of 100 GB gives 25.0. A zero capacity produces NaN or infinity
                        // rather than an exception, because the division is done in double.
                        double percentageVal = ((double)freeSpace.getAsByte() / (double)capacity.getAsByte()) * 100;
                        percentageVal = Math.Round(percentageVal, 1);
                        // GBytes is the display unit in percentage mode; absolute mode uses the
                        // threshold's own unit instead.
                        MeasurementUnit selectedUnit = MeasurementUnit.GByte;
                        string selectedUnitStr = "GBytes";
                        if (minFreeSpaceGU != null)
                        {
                            selectedUnit = minFreeSpaceGU.Unit;
                            selectedUnitStr = minFreeSpaceGU.UnitAsString;
                        }

                        ResultValue ovUVHD = null;
                        if (percentage)
                        {
                            //Temp., cause else we would show the AgentConfig-Value for min. free space
                            result.MeasurementValues = new MeasurementValues(100, minFreeSpacePerc, MeasurementUnit.Percent);
                            // MeasurementValues is replaced on every pass of the loop, so
                            // afterwards it holds only the last checked volume's reading.
                            result.MeasurementValues.setValue("Freespace " + uvhd.Name, percentageVal);
                            
                            // Equality passes: 10.0 percent free against a threshold of 10 counts
                            // as OK.
                            if (percentageVal >= minFreeSpacePerc)
                            {
                                succedCount++;
                                ovUVHD = new ResultValue(ResultState.Ok);
                                resultMessage.AppendLine("--OK: " + uvhd.Name + " free space is " + percentageVal.ToString() + " %, " + freeSpace.getAsCustom(MeasurementUnit.GByte).ToString() + " GByte");
                            }
                            else
                            {
                                ovUVHD = new ResultValue(ResultState.Failed);
                                // A single failing volume fails the whole result, and later
                                // passing volumes never reset it.
                                result.State = ResultState.Failed;
                                resultMessage.AppendLine("--ERROR: " + uvhd.Name + " free space is " + percentageVal.ToString() + " %, " + freeSpace.getAsCustom(MeasurementUnit.GByte).ToString() + " GByte");
                            }
                        }
                        else
                        {
                            // Temp., cause else we would show the AgentConfig-Value for min. free space
                            result.MeasurementValues = new MeasurementValues(Convert.ToDouble(uvhd.Capacity), Convert.ToDouble(minFreeSpaceGU.getAsByte()), minFreeSpaceGU.Unit);
                            result.MeasurementValues.setValue("Freespace " + uvhd.Name, Convert.ToDouble(uvhd.FreeSpace));
                            // Both sides are compared in bytes, so the threshold's unit affects
                            // only the message text, not the outcome.
                            if (freeSpace.getAsByte() >= minFreeSpaceGU.getAsByte())
                            {
                                succedCount++;
                                ovUVHD = new ResultValue(ResultState.Ok);
                                resultMessage.AppendLine("--OK: " + uvhd.Name + " free space is " + freeSpace.getAsCustom(minFreeSpaceGU.Unit).ToString() + " " + minFreeSpaceGU.UnitAsString);
                            }
                            else
                            {
                                ovUVHD = new ResultValue(ResultState.Failed);
                                result.State = ResultState.Failed;
                                resultMessage.AppendLine("--ERROR: " + uvhd.Name + " free space is " + freeSpace.getAsCustom(minFreeSpaceGU.Unit).ToString() + " " + minFreeSpaceGU.UnitAsString);
                            }
                        }
                        // value and total use the display unit chosen above. valuePerc is filled
                        // in both modes.
                        ovUVHD.addValue("value", freeSpace.getAsCustom(selectedUnit).ToString());
                        ovUVHD.addValue("total", capacity.getAsCustom(selectedUnit).ToString());
                        ovUVHD.addValue("unit", selectedUnitStr);
                        ovUVHD.addValue("valuePerc", percentageVal);
                        ovUVHD.addValue("name", uvhd.Name);
                        ovUVHDs.Add(ovUVHD);
                    }

                    // ovUVHDs is empty only when the selection filtered out every volume, because
                    // each checked volume adds exactly one entry.
                    if (ovUVHDs.Count > 0)
                    {
                        ResultValue uvhdOVVal = null;
                        // The result fails if any checked volume missed its threshold. succCnt
                        // records how many passed, for example 2 when 2 of 3 volumes passed.
                        if (succedCount != ovUVHDs.Count)
                        {
                            result.State = ResultState.Failed;
                            uvhdOVVal = new ResultValue(ResultState.Failed);
                        }
                        else
                        {
                            uvhdOVVal = new ResultValue(ResultState.Ok);
                        }
                        uvhdOVVal.addValue("succCnt", succedCount);
                        // Each per-volume value is added under the same "items" key.
                        ovUVHDs.ForEach(item => uvhdOVVal.addValue("items", item));
                        result.addValue("uvhds", uvhdOVVal);
                    }
                    else
                    {
                        resultMessage.AppendLine("--ERROR: No UVHDs checked!! ( Please check your ignored UVHDs )");
                        result.addValue("allUVHDsIgnored", new ResultValue(ResultState.Failed));
                        result.State = ResultState.Failed;
                    }


                    // Show 'checking' problem, just make it appending before the rest
                    if (selectedUVHDsList.Count > 0)
                    {
                        StringBuilder ignUVHD = new StringBuilder();
                        // In positive mode, checking fewer volumes than there are listed names
                        // means some names were not found. For example, three listed names with
                        // two matches fails the result.
                        if (uvhSelMode == "positive" && checkedCount != selectedUVHDsList.Count)
                        {
                            result.State = ResultState.Failed;
                            resultMessage.AppendLine("");
                            resultMessage.AppendLine("---Error: Selection of UVHDs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing UVHDs found: ");
                            result.addValue("missUVHDHead", new ResultValue(ResultState.Failed));
                            foreach (string sUVHD in selectedUVHDsList)
                            {
                                // Only listed names that match no found volume at all are reported
                                // as missing.
                                if (!uvhdNames.Contains(sUVHD))
                                {
                                    ResultValue missUVHD = new ResultValue(ResultState.Failed);
                                    missUVHD.addValue("name", sUVHD);
                                    result.addValue("missUVHDInfo", missUVHD);
                                    resultMessage.AppendLine("-----------Name: " + sUVHD);
                                }
                            }
                        }

                        foreach (string name in uvhdNames)
                        {
                            // Records as informational each found name that the selection left
                            // out: unlisted names in positive mode, and listed names in any other
                            // mode.
                            if ((!selectedUVHDsList.Contains(name) && uvhSelMode == "positive") || (selectedUVHDsList.Contains(name) && uvhSelMode != "positive"))
                            {
                                ResultValue ignUVHDVal = new ResultValue(ResultState.Info);
                                ignUVHDVal.addValue("name", name);
                                result.addValue("ignUVHDInfo", ignUVHDVal);
                                ignUVHD.AppendLine("-----------Name: " + name);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any error inside the try, such as a malformed threshold, fails the check and is
                // logged at error level.
                log4.Error("UVHD Space funcs", ex);
                result.State = ResultState.Failed;
                resultMessage.AppendLine("--ERROR: An unknown error has occured during the execution of our UVHD space check!");
                result.addValue("unknownErr", new ResultValue(ResultState.Failed));
            }
            

            // The message is written on both the normal path and the error path. Values added
            // before an exception stay on the result.
            result.Message = resultMessage.ToString();

            return result;
        }

        /// <summary>
        /// Returns an empty list both when no volume matches and when the query fails, because the
        /// catch only logs. Rows read before a failure are kept.
        /// </summary>
        public List<UVHD> getUVHDs()
        {
            List<UVHD> list = new List<UVHD>();
            string query = string.Empty;

                query = LIST_UVHD;

            



            try
            {
                // Queries the cimv2 namespace; the using block disposes of the returned
                // collection.
                using (ManagementObjectCollection disks = new WMI("cimv2").query(query))
                {
                    foreach (ManagementBaseObject disk in disks)
                    {
                        UVHD item = new UVHD();
                        string name = disk["Name"].ToString();
                        string label = disk["Label"].ToString();
                        item.Name = checkNamesForReadability(name, label);
                        // Capacity and FreeSpace are unboxed directly to ulong, which matches the
                        // uint64 type of these Win32_Volume properties.
                        item.Capacity = (ulong)disk["Capacity"];
                        item.FreeSpace = (ulong)disk["FreeSpace"];
                        list.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("UVHDS, getting disks", ex);
            }


            return list;
        }

        /// <summary>
        /// Volumes labelled User Disk (compared case-insensitively) all share that label, so their
        /// WMI Name is used to tell them apart. All other volumes are named by their label.
        /// </summary>
        public string checkNamesForReadability(string name, string label)
        {
            string val = string.Empty;
            if (label.ToLower().Equals("user disk"))
            {
                val = name;
            }
            else
            {
                val = label;
            }

            return val;
        }
    }

}
