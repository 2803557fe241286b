/*
 * Runs an SNMP health check against an OpenScape Business system and builds both a text report and
 * structured result values. getOpenScapeInformation first checks that the device answers ping and
 * a basic SNMP request, retrying each once after ten seconds. Only if the passed-in Result is
 * still Ok does it go on to read product info, then the slot, port, error and feature tables, in
 * that order. Every failed card, inactive port or recent non-normal event sets the shared Result
 * to Error, and the StringBuilder text becomes the message at the end. getPorts reads the port
 * table on its own and maps logical port numbers to state names.
 */
#region

using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using Lextm.SharpSnmpLib;

#endregion

namespace QuaneVex.Agents.UnifyOpenScapeBusinessAgent
{
    //from: http://wiki.unify.com/wiki/OpenScape_Business_SNMP_Manager_Interface

    public enum Severity
    {
        /// <summary>
        /// Numeric codes read from the slot state column and the event severity column. Normal (1)
        /// is the only code treated as a healthy card, and events with Normal severity are skipped.
        /// </summary>
        Normal = 1,
        Warning = 2,
        Minor = 3,
        Major = 4,
        Critical = 5
    }

    /// <summary>
    /// Only Inactive (1) counts as a failed port. Any other number read from the state column is
    /// cast here and counted as OK.
    /// </summary>
    public enum PortState
    {
        Inactive = 1,
        Active = 2
    }

    public class UniFyOpenScapeBusinessFuncs
    {
        //***Hipath Table***
        private const string HIPATH_BRANDING = ".1.3.6.1.4.1.231.7.2.9.3.18.0";
        /// <summary>
        /// Scalar OIDs ending in .0, each fetched as a single value with getSNMPValue.
        /// </summary>
        private const string VERSION = ".1.3.6.1.4.1.231.7.2.9.3.2.0";

        //***Slot table***
        private const string SLOT_TABLE = ".1.3.6.1.4.1.231.7.2.9.3.6";

        /// <summary>
        /// Column numbers are 1-based, so the code subtracts 1 to get the array's second index; for
        /// example, SLOT_STATE 7 reads column index 6.
        /// </summary>
        private const int SLOT_BOXNUM = 2;
        private const int SLOT_SLOTNUM = 3;
        private const int SLOT_DESC = 4;
        private const int SLOT_STATE = 7;

        //***Port table***
        private const string PORT_TABLE = ".1.3.6.1.4.1.231.7.2.9.3.8";

        /// <summary>
        /// PORT_LOGICAL_NUMBER 6 and the other port columns fall inside columns 1-8, which is the
        /// range the walk fallback requests.
        /// </summary>
        private const int PORT_LOGICAL_NUMBER = 6;
        private const int PORT_TYPE = 3;
        private const int PORT_STATE = 4;

        //***Error table***
        private const string ERROR_TABLE = ".1.3.6.1.4.1.231.7.2.9.2.2";
        /// <summary>
        /// Text in the ERROR_DATE column must be readable by DateTime.Parse, and ERROR_SEVERITY
        /// must be an integer compared against Severity.Normal; a value that fails either parse
        /// aborts the whole collection step.
        /// </summary>
        private const int ERROR_DATE = 2;
        private const int ERROR_DESC = 7;
        private const int ERROR_SEVERITY = 8;

        //***Feature table***
        private const string FEATURE_TABLE = ".1.3.6.1.4.1.231.7.2.9.4.2";
        /// <summary>
        /// Feature rows pair a name with an integer counter; only a fixed set of names is kept as
        /// measurements.
        /// </summary>
        private const int FEATURE_NAME = 1;
        private const int FEATURE_COUNTER = 2;

        private static readonly log4net.ILog log4 =
            log4net.LogManager.GetLogger(typeof(UnifyOpenScapeBusinessAgent));

        /// <summary>
        /// Returns the same Result instance it receives, with Message always set. Later checks only
        /// run while result.State is Ok, so the caller must pass it in that state. eventHours is
        /// the lookback window in hours, and ignoredPortsRaw is parsed into strings that are
        /// compared against logical port numbers as text.
        /// </summary>
        public Result getOpenScapeInformation(string ip, string community, int eventHours, string ignoredPortsRaw,
            Result result)
        {
            var sb = new StringBuilder();

            sb.AppendLine("Unify OpenSpace Business Overview");
            sb.AppendLine("-------------------------------------");

            var snmp = new SNMP(2);

            //Try to pingcheck the device
            snmp.Timeout = 50000;
            snmp.RetryCount = 2;

            // If host resolution throws, add stays null, but the catch then sets Error and every
            // step that uses add is skipped.
            IPAddress add = null;
            var ignoredPorts = new List<string>();

            try
            {
                // Created before any step that can fail, so the perf step can always write
                // counters into it.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);

                add = SNMP.getIPFromHostName(ip);

                // A single failed ping is tolerated; only a second failure after the ten-second
                // wait marks the device offline.
                if (!snmp.isDeviceOnline(ip))
                {
                    Thread.Sleep(10000);

                    if (!snmp.isDeviceOnline(ip))
                    {
                        sb.AppendLine("Device seems to be offline (ping failed twice)");

                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }

                // Skipped when ping already failed, because State is no longer Ok; it uses the
                // same retry-once pattern.
                if (result.State == ResultState.Ok && !snmp.isPossible(ip, community))
                {
                    Thread.Sleep(10000);

                    if (!snmp.isPossible(ip, community))
                    {
                        sb.AppendLine(
                            "Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");

                        result.addValue("snmpFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }

                // Parsed last, so a parse exception lands in the catch below and blocks data
                // collection just as a connectivity failure does.
                ignoredPorts = OCCRemoteListParser.parseRemoteList(ignoredPortsRaw);
            }
            catch (Exception ex)
            {
                log4.Error("Unify OpenScape, init funcs", ex);
                result.State = ResultState.Error;
                sb.AppendLine("An unknown error occured during the initalisation of our OpenScape Business check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // The whole collection block runs only if initialisation left the state Ok.
            if (result.State == ResultState.Ok)
                try
                {
                    Variable[,] tableResult;
                    int length;

                    //Get info about the system
                    try
                    {
                        // Product info is optional: on any exception the prodInf value is simply
                        // missing and the state is untouched.
                        var prodInfoVal = new ResultValue(ResultState.Info);

                        var branding = snmp.getSNMPValue(add, HIPATH_BRANDING, community);
                        var version = snmp.getSNMPValue(add, VERSION, community);

                        sb.AppendLine("---Product: " + branding);
                        sb.AppendLine("---Version: " + version);
                        sb.AppendLine();

                        prodInfoVal.addValue("prod", branding);
                        prodInfoVal.addValue("vers", version);

                        result.addValue("prodInf", prodInfoVal);
                    }
                    catch (Exception)
                    {
                        //swallow - no prod info available...
                    }

                    //Start with our table
                    tableResult = snmp.getSNMPTable(add, SLOT_TABLE, community);
                    // Dimension 0 of the table is the row count; columns are addressed in
                    // dimension 1.
                    length = tableResult.GetLength(0);

                    sb.AppendLine("Card Overview");
                    sb.AppendLine("----------------------------");

                    var successCnt = 0;
                    var cardInfos = new List<ResultValue>();

                    // A slot table with no rows is treated as an error rather than as an empty,
                    // healthy system.
                    if (length == 0)
                    {
                        result.State = ResultState.Error;
                        result.addValue("noCards", new ResultValue(ResultState.Error));
                        sb.AppendLine("--ERROR: No cards found!");
                    }
                    else
                    {
                        for (var i = 0; i < length; i++)
                        {
                            //get values
                            var box = int.Parse(tableResult[i, SLOT_BOXNUM - 1].Data.ToString());
                            var slot = int.Parse(tableResult[i, SLOT_SLOTNUM - 1].Data.ToString());
                            var desc = tableResult[i, SLOT_DESC - 1].Data.ToString();
                            // Any code other than 1 marks the card as failed; a number outside the
                            // enum is still cast and prints as that number.
                            var stateValue = (Severity) int.Parse(tableResult[i, SLOT_STATE - 1].Data.ToString());
                            ResultValue cardInfo = null;

                            sb.AppendLine("Check on card at box " + box + " slot " + slot);

                            if (stateValue != Severity.Normal)
                            {
                                result.State = ResultState.Error;
                                cardInfo = new ResultValue(ResultState.Error);
                                sb.AppendLine("---ERROR: State is " + stateValue);
                            }
                            else
                            {
                                cardInfo = new ResultValue(ResultState.Ok);
                                sb.AppendLine("---OK: State is " + stateValue);
                                successCnt++;
                            }

                            cardInfo.addValue("box", box);
                            cardInfo.addValue("slot", slot);
                            cardInfo.addValue("desc", desc);
                            cardInfo.addValue("stateStr", stateValue.ToString());

                            cardInfos.Add(cardInfo);

                            sb.AppendLine();
                        }
                    }

                    // The aggregate is Ok only when every card is normal; for example, 5 cards
                    // with 4 normal gives succCnt 4 and an Error aggregate, with each card
                    // attached under the repeated key "items".
                    if (cardInfos.Count > 0)
                    {
                        ResultValue cardOOVal = null;

                        if (successCnt == cardInfos.Count)
                            cardOOVal = new ResultValue(ResultState.Ok);
                        else
                        {
                            cardOOVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }

                        cardOOVal.addValue("succCnt", successCnt);
                        cardInfos.ForEach(items => cardOOVal.addValue("items", items));

                        result.addValue("cardInfo", cardOOVal);
                    }

                    //Now the port table
                    sb.AppendLine("Port Overview");
                    sb.AppendLine("----------------------------");

                    tableResult = snmp.getSNMPTable(add, PORT_TABLE, community);
                    length = tableResult.GetLength(0);

                    // When the normal table read returns no rows, it falls back to a walk limited
                    // to columns 1-8, which covers the logical number, type and state.
                    if (length == 0)
                    {
                        //We take 1-8 (Which includes our phsyical number and state) (seems it is needed to specify them)
                        tableResult = snmp.getSnmpTableViaWalk(add, PORT_TABLE, community, 1, 8);
                        length = tableResult.GetLength(0);
                    }

                    var checkedItems = new List<ResultValue>();

                    // The counter is reused from the card section, so it must be reset before
                    // counting ports.
                    successCnt = 0;
                    if (length == 0)
                    {
                        result.State = ResultState.Error;
                        result.addValue("noPorts", new ResultValue(ResultState.Error));
                        sb.AppendLine("--ERROR: No ports found!");
                    }
                    else
                    {
                        for (var i = 0; i < length; i++)
                        {
                            var logicalNo = int.Parse(tableResult[i, PORT_LOGICAL_NUMBER - 1].Data.ToString());

                            // An ignored port is skipped before its other columns are read, so it
                            // is counted in neither checkedItems nor successCnt; an entry "12"
                            // matches logical port 12.
                            if (ignoredPorts.Contains(logicalNo.ToString()))
                                continue;

                            var type = tableResult[i, PORT_TYPE - 1].Data.ToString();
                            var stateValue = (PortState) int.Parse(tableResult[i, PORT_STATE - 1].Data.ToString());
                            ResultValue portInfo = null;

                            sb.AppendLine("Check on port " + logicalNo + " , type is " + type);

                            if (stateValue == PortState.Inactive)
                            {
                                result.State = ResultState.Error;
                                sb.AppendLine("---ERROR: State is " + stateValue);
                                portInfo = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                sb.AppendLine("---OK: State is " + stateValue);
                                successCnt++;
                                portInfo = new ResultValue(ResultState.Ok);
                            }

                            portInfo.addValue("type", type);
                            portInfo.addValue("logical", logicalNo);
                            portInfo.addValue("stateStr", stateValue.ToString());

                            checkedItems.Add(portInfo);

                            sb.AppendLine();
                        }
                    }

                    // If every port row is ignored, no portInfo value is added and the port
                    // section reports no error.
                    if (checkedItems.Count > 0)
                    {
                        ResultValue portOOVal = null;

                        if (successCnt == checkedItems.Count)
                            portOOVal = new ResultValue(ResultState.Ok);
                        else
                        {
                            result.State = ResultState.Error;
                            portOOVal = new ResultValue(ResultState.Error);
                        }

                        checkedItems.ForEach(items => portOOVal.addValue("items", items));

                        portOOVal.addValue("succCnt", successCnt);

                        result.addValue("portInfo", portOOVal);
                    }

                    //Now is the error table
                    sb.AppendLine("Event Overview");
                    sb.AppendLine("-----------------------------");

                    //We only want to try twice because the table might be really big
                    snmp.RetryOnEmptyTableResult = false;
                    tableResult = snmp.getSNMPTable(add, ERROR_TABLE, community);
                    snmp.RetryOnEmptyTableResult = true;

                    length = tableResult.GetLength(0);

                    // Unlike cards and ports, an empty event table means everything is OK.
                    if (length == 0)
                    {
                        sb.AppendLine("---OK: No events found!");
                        result.addValue("noBadEvt", new ResultValue(ResultState.Ok));
                    }
                    else
                    {
                        var errorFound = false;
                        var eventInfos = new List<ResultValue>();

                        for (var i = 0; i < length; i++)
                        {
                            var errorDate = DateTime.Parse(tableResult[i, ERROR_DATE - 1].Data.ToString());

                            // Age is rounded to one decimal before being compared with eventHours.
                            // With eventHours 24, an event 24.04 hours old rounds to 24.0 and is
                            // reported, while one 24.06 hours old rounds to 24.1 and is skipped.
                            // Rows with Normal severity are always skipped.
                            var roundTime = Math.Round((DateTime.Now - errorDate).TotalHours, 1);

                            //We only check the specified timespan & acknowledged errors should be ignored
                            if (roundTime > eventHours || int.Parse(tableResult[i, ERROR_SEVERITY - 1].Data.ToString()) ==
                                (int) Severity.Normal)
                                continue;

                            result.State = ResultState.Error;
                            errorFound = true;

                            ResultValue eventInfo = new ResultValue(ResultState.Error);

                            //Error was found so now we get the infos we need (an event can have multiple error)
                            var msg = tableResult[i, ERROR_DESC - 1].Data.ToString();

                            sb.AppendLine("---ERROR: Bad event found from " + errorDate);
                            sb.AppendLine("------------Msg: " + msg);

                            eventInfo.addValue("date", errorDate.ToString());
                            eventInfo.addValue("msg", msg);

                            eventInfos.Add(eventInfo);

                            sb.AppendLine();
                        }

                        // eventInfos has entries exactly when errorFound is true, so exactly one
                        // of badEvtInfo or noBadEvt is added.
                        if (eventInfos.Count > 0)
                        {
                            var eventOOVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                            eventInfos.ForEach(items => eventOOVal.addValue("items", items));

                            result.addValue("badEvtInfo", eventOOVal);
                        }

                        if (!errorFound)
                        {
                            sb.AppendLine("---OK: No bad events found (for the given timespan)");
                            result.addValue("noBadEvt", new ResultValue(ResultState.Ok));
                        }
                    }

                    //Get perf data
                    try
                    {
                        tableResult = snmp.getSNMPTable(add, FEATURE_TABLE, community);

                        length = tableResult.GetLength(0);
                        for (var i = 0; i < length; i++)
                        {
                            var featureName = tableResult[i, FEATURE_NAME - 1].Data.ToString();
                            // Only the four named features are stored as measurements; a failure
                            // anywhere in this table is swallowed and leaves the state unchanged.
                            var featureCounter = int.Parse(tableResult[i, FEATURE_COUNTER - 1].Data.ToString());

                            if (featureName == "Accept call waiting" ||
                                featureName == "Check UCD call queue status" ||
                                featureName == "View call charges" ||
                                featureName == "UCD agent not available")
                                result.MeasurementValues.setValue(featureName, featureCounter);
                        }
                    }
                    catch (Exception)
                    {
                        //Perf data swallow
                    }
                }
                catch (Exception ex)
                {
                    // Parse errors in slot, port or event rows end up here: the check is marked
                    // Error, and text already appended for earlier sections stays in the message.
                    log4.Error("Unify OpenScape, exec funcs", ex);
                    result.State = ResultState.Error;
                    sb.AppendLine("An unknown error occured during the execution of our Unify OpenScape check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }

            result.Message = sb.ToString();

            return result;
        }

        /// <summary>
        /// Unlike the health check, there are no ping or SNMP pre-checks and no walk fallback, and
        /// exceptions propagate to the caller. An empty table yields an empty dictionary, and for a
        /// duplicate logical number only the first row is kept.
        /// </summary>
        public Dictionary<string, string> getPorts(string ip, string community)
        {
            var dict = new Dictionary<string, string>();

            var snmp = new SNMP(2);

            snmp.Timeout = 50000;
            snmp.RetryCount = 2;

            var add = SNMP.getIPFromHostName(ip);

            //Start with our table
            var tableResult = snmp.getSNMPTable(add, PORT_TABLE, community);

            var length = tableResult.GetLength(0);

            for (var i = 0; i < length; i++)
            {
                var logicalNo = int.Parse(tableResult[i, PORT_LOGICAL_NUMBER - 1].Data.ToString());
                var state = (PortState) int.Parse(tableResult[i, PORT_STATE - 1].Data.ToString());


                if (!dict.ContainsKey(logicalNo.ToString()))
                    dict.Add(logicalNo.ToString(), state.ToString());
            }

            return dict;
        }
    }
}
