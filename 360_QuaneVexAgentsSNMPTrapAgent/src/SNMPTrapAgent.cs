/*
 * Collects received SNMP traps and turns them into a periodic health result. Traps arrive through
 * callTrapReceived, which formats each one as "oid: value", drops an exact repeat of the previous
 * stored text within 30 seconds, and appends the rest with a timestamp to the shared traps list.
 * On execute, the configured OIDs are parsed into the inherited oidList, traps older than a day
 * are removed from that same list, and a Result is built that turns critical when any recent trap
 * remains. TrapObject is the record kept for each stored trap.
 */
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Text;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using log4net;
using QuaneVex.Agent.Common;
using QuaneVex.Agent.Common.SnmpWrapper;

namespace QuaneVex.Agents.SNMPTrapAgent
{
    [AgentAttribute("SNMPTrapAgent", "106FDBFB-80FC-4f64-BA21-17807195BA06", true, Author = "Jane Doe, John Roe", Version = "1.0", CreateDate = "11.03.2009", Category = "Network")]
    public class SNMPTrapAgent : GenericSNMPTrapAgent
    {
        /// <summary>
        /// Shared by all instances; execute and callTrapReceived both log through it.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SNMPTrapAgent));
        /// <summary>
        /// Text and time of the last stored trap, read only by callTrapReceived to suppress
        /// repeats; the empty start value can never match the "oid: value" text, so the first trap
        /// is always kept.
        /// </summary>
        private string lastMessage = string.Empty;
        private DateTime lastOccured = DateTime.MinValue;


        /// <summary>
        /// Holds the received trap messages.
        /// </summary>
        private List<TrapObject> traps = new List<TrapObject>();

        /// <summary>
        /// Creates a new instance of the snmp trap object and gives it an unique number.
        /// </summary>
        public SNMPTrapAgent()
        {
            // The concatenation yields "3026", so every instance gets UniqueNumber 3026.
            this.UniqueNumber = int.Parse((3.ToString() + "026"));
        }

        /// <summary>
        /// This methods checks the trap messages of the last 24 hours and gets the error related to.
        /// </summary>
        /// <returns>The currently retrieved error</returns>
        public override Result execute()
        {
            // Each failure path below sets this result to critical, and the final summary value
            // copies whatever state it ends with.
            Result ergebnis = new Result("main", 100, this.Guid);
            // Rebuilt on every run so OIDs dropped from the parameter do not linger from an
            // earlier execute.
            oidList = new List<string>();
            try
            {
                base.action();
                if (Parameter.ContainsKey("oid"))
                {
                    string[] felder = this.Parameter["oid"].Split(new string[] { "|,|" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string value in felder)
                    {
                        // An entry made only of "|-|" splits to an empty array, so the index
                        // throws and the catch below marks the run critical.
                        string[] werte = value.Split(new string[] { "|-|" }, StringSplitOptions.RemoveEmptyEntries);
                        if (!oidList.Contains(werte[0]))
                            oidList.Add(werte[0]);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure here, including one from base.action, skips the whole trap report
                // because the second block runs only while the state is not critical.
                log4.Debug("SNMPTRAP,execute", e);
                ergebnis.Message = "Snmp trap could not be initalized. Please zip the QuaneVex log files and contact support under support@vendor.example";
                ergebnis.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                ergebnis.State = ResultState.Critical;
            }

            try
            {
                if (ergebnis.State != ResultState.Critical)
                {
                    // Missing OID settings add a warning value but stored traps are still
                    // reported.
                    if (oidList.Count == 0)
                    {
                        ResultValue settingsMissVal = new ResultValue(ResultState.Warning);
                        ergebnis.addValue("settingsMiss", settingsMissVal);
                    }
                    StringBuilder builder = new StringBuilder();
                    // check if list is empty and display message if so
                    List<TrapObject> trapVessel = traps;
                    if (traps.Count == 0)
                    {
                        builder.AppendLine("No traps has been received in the last 24 hours.");
                        ResultValue noTrapVal = new ResultValue(ResultState.Ok);
                        ergebnis.addValue("noTrap", noTrapVal);
                    }
                    else
                    {

                        builder.AppendLine("Summary: Traps received in the last 24 hours");
                        builder.AppendLine("-----------------------------------------------------------");
                        List<ResultValue> trapValues = new List<ResultValue>();
                        // sum up messages and remove any messages that are older than 24 hours
                        foreach (TrapObject trap in new List<TrapObject>(traps))
                        {
                            // Traps are pruned only here, so old entries stay in memory until the
                            // next execute; the loop walks a copy because trapVessel is the same
                            // list as traps and is modified during iteration.
                            if (trap.Occured < DateTime.Now.AddDays(-1))
                            {
                                trapVessel.Remove(trap);
                            }
                            else
                            {
                                ResultValue trapVal = new ResultValue(ResultState.Critical);
                                // A single trap from the last day is enough to make the whole
                                // result critical.
                                ergebnis.State = ResultState.Critical;
                                builder.AppendLine("Date: " + trap.Occured.ToString() + Environment.NewLine
                                                    + "Msg: " + trap.TrapText);
                                trapVal.addValue("date", trap.Occured);
                                trapVal.addValue("msg", trap.TrapText);
                                trapValues.Add(trapVal);
                            }
                        }
                        // If every stored trap was older than a day, nothing was collected, so the
                        // result reports noTrap as Ok even though the summary header was already
                        // written.
                        if (trapValues.Count > 0)
                        {
                            ResultValue trapOOVal = new ResultValue(ResultState.Critical);
                            // All recent traps are nested as repeated "items" values under one
                            // "trap" value.
                            trapValues.ForEach(items => trapOOVal.addValue("items", items));
                            ergebnis.addValue("trap", trapOOVal);
                        }
                        else
                        {
                            ResultValue noTrapVal = new ResultValue(ResultState.Ok);
                            ergebnis.addValue("noTrap", noTrapVal);
                        }
                    }
                    // Reached only when no exception occurred; otherwise the catch replaces the
                    // message with the support text.
                    ergebnis.Message = builder.ToString();
                }
            }
            catch (Exception e)
            {
                log4.Error("Trap Agent, message output", e);
                ergebnis.addValue("unknownErr", new ResultValue(ResultState.Critical));
                ergebnis.Message = "Could not read snmp trap results. Please zip the QuaneVex log files and contact support under support@vendor.example";
                ergebnis.State = ResultState.Critical;
            }
            // Added after both try blocks so it exists on every path and mirrors the final state.
            ResultValue summaryVal = new ResultValue(ergebnis.State);
            ergebnis.addValue("summary", summaryVal);
            return ergebnis;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Any exception while reading or storing the trap is logged and swallowed here, so it does
        /// not reach the caller.
        /// </summary>
        public override void callTrapReceived(SNMPTrapInformation trap, string raisedOid)
        {
            try
            {
                log4.Debug("trap coming: "+raisedOid);
                StringBuilder valueDescriptions = new StringBuilder();
                // This text serves both for duplicate detection and as the stored message.
                valueDescriptions.Append(raisedOid + ": " + trap.getByOID(raisedOid));
                // DROPPING THE SAME MESSAGE WITHIN 30 SECONDS
                if (lastMessage.Equals(valueDescriptions.ToString()))
                {
                    // get the time difference between this message and the last message
                    if ((DateTime.Now - lastOccured).TotalSeconds < 30)
                        return;
                }
                // Updated only when a trap is kept, so a message repeated every 10 seconds is
                // stored at 0 s, dropped at 10 s and 20 s, and stored again at 30 s.
                lastOccured = DateTime.Now;
                lastMessage = valueDescriptions.ToString();
                // keeping the messages in the vessel for the summation
                traps.Add(new TrapObject(DateTime.Now,valueDescriptions.ToString(),true));
            }
            catch (Exception e)
            {
                log4.Error("SNMP Trap error analyzing received trap", e);
            }
        }
    }

    /// <summary>
    /// This is a vessel object for analyzing and handling the received SNMP trap messages.
    /// </summary>
    internal class TrapObject
    {
        // Whether the trap marks an error
        private bool errorTrap;
        // Time the trap was received
        private DateTime occured = DateTime.MinValue;

        private string trapText = String.Empty;

        public DateTime Occured
        {
            get
            {
                return occured;
            }
            set
            {
                occured = value;
            }
        }
        public string TrapText
        {
            get
            {
                return trapText;
            }
            set
            {
                trapText = value;
            }
        }
        public bool ErrorTrap
        {
            get
            {
                return errorTrap;
            }
            set
            {
                errorTrap = value;
            }
        }
        /// <summary>
        /// The agent always passes the receive time and true for errorTrap.
        /// </summary>
        public TrapObject(DateTime occured, string trapText, bool errorTrap)
        {
            this.occured = occured;
            this.trapText = trapText;
            this.errorTrap = errorTrap;
        }
    }
}
