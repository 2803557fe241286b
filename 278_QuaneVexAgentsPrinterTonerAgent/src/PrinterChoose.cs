/*
 * Reads printer supply levels over SNMP and sorts a report for one device into success or error
 * lists. Each constructor stores the device name, sysname, address and thresholds, then calls
 * deviceSelect, which picks a vendor routine from substrings of the device name (and the sysname
 * for OKI): SHARP, Brother, OKI, a group that includes HP, Ricoh, or the generic Printer-MIB
 * route. The vendor routines return true when they could not read usable values, and several fall
 * back to hpColorLaserMethod, which falls back to standardSuppliesLevelMethod. A routine that
 * succeeds adds one multi-line text block to SuccessList or ErrorList and replaces
 * MeasurementValue with its percentages per supply, so callers read the results from the
 * properties after construction.
 */
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.PrinterTonerAgent
{
    /// <summary>
    /// All SNMP work runs inside the constructors, so a constructed instance already holds its
    /// finished result and nothing here runs the reading again.
    /// </summary>
    class PrinterChoose
    {
        /// <summary>
        /// Matched by case-sensitive substring tests in deviceSelect to choose the vendor routine,
        /// and written as the first line of the report blocks that the routines build.
        /// </summary>
        private string deviceName;
        /// <summary>
        /// Created fresh in deviceSelect. A routine that finishes normally adds one block here when
        /// no supply is below its threshold, otherwise to errorList.
        /// </summary>
        private List<string> successList;
        private List<List<string>> returnList;
        private List<string> errorList;

        /// <summary>
        /// Created in deviceSelect with a 10 second timeout, and used for the single-value reads in
        /// this class. The OKI routine walks tables through SharpSnmpLib's Messenger instead.
        /// </summary>
        private SNMP snmp;
        private IPAddress targetIp;
        /// <summary>
        /// Only the six-argument constructor replaces this default. It is sent with every read and
        /// every walk.
        /// </summary>
        private string community = "public";
        /// <summary>
        /// Only consulted for the OKI choice in deviceSelect, so an OKI device whose name lacks
        /// that text is still routed to the OKI tables.
        /// </summary>
        private string sysname = string.Empty;

        /// <summary>
        /// Replaced by each routine that starts a measurement, so after a chain of fallbacks it
        /// holds only the values of the last routine that ran, not a merge of them.
        /// </summary>
        private MeasurementValues measurementValue;
        /// <summary>
        /// Stays 0 with the first constructor. hpColorLaserMethod and sharpSpecialMethod then use
        /// 15 and ricohMethod uses 10, while the OKI and Brother routines compare against the raw
        /// value, so with 0 none of their computed percentages counts as low.
        /// </summary>
        private int tonerLevel;
        /// <summary>
        /// Read only when a supply reports level -2, to explain the unknown level in the report. A
        /// non-zero value from either OID is reported as the cause.
        /// </summary>
        private const string PAPER_OUT = ".1.3.6.1.4.1.11.2.3.9.1.1.2.9.0";
        private const string PAPER_JAM = ".1.3.6.1.4.1.11.2.3.9.1.1.2.8.0";

        /// <summary>
        /// When true, supplies whose description matches ignoreNames are skipped in the Printer-MIB
        /// routines, and the OKI drum table and the Brother drum lookup are not read at all.
        /// </summary>
        private bool ignoreDrum;
        /// <summary>
        /// Holds lower-case fragments because ignoreDrumUnit lowers the unit name before the
        /// substring test.
        /// </summary>
        private List<string> ignoreNames = new List<string>();

        /// <summary>
        /// The one and only log4net object (created according to the instructions for log4net)
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PrinterTonerAgent));

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="sysname"></param>
        /// <param name="targetIp">The device IP.</param>
        /// <param name="ignoreDrumUnit">ignore wrong drum unit readings</param>
        public PrinterChoose(string deviceName, string sysname, IPAddress targetIp, bool ignoreDrumUnit)
        {

            // Leaves tonerLevel at 0 and keeps the default community. The tonerLevel field
            // describes how each routine treats 0.
            this.deviceName = deviceName;
            this.targetIp = targetIp;
            this.sysname = sysname;
            // If building the ignore list throws, ignoreDrum keeps its default false, so drum
            // units are read rather than skipped. The other constructors use the same guard.
            try
            {
                initDrumUnitIgnoreList();
                ignoreDrum = ignoreDrumUnit;
            }
            catch (Exception)
            {
            }
            // Has to come last, because deviceSelect reads deviceName, sysname, targetIp,
            // tonerLevel, community and ignoreDrum, and all SNMP work finishes before the
            // constructor returns.
            deviceSelect();
        }

        public PrinterChoose(string deviceName, string sysname, IPAddress targetIp, int tonerLevel, bool ignoreDrumUnit)
        {

            // Same as the four-argument form but with an explicit threshold in percent. The
            // Printer-MIB and Ricoh routines replace a value of 0 or below with their defaults;
            // the OKI and Brother routines use it as given.
            this.deviceName = deviceName;
            this.targetIp = targetIp;
            this.tonerLevel = tonerLevel;
            this.sysname = sysname;

            try
            {
                initDrumUnitIgnoreList();
                ignoreDrum = ignoreDrumUnit;
            }
            catch (Exception)
            {
            }
            deviceSelect();
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="sysname"></param>
        /// <param name="targetIp">The device IP.</param>
        /// <param name="ignoreDrumUnit"></param>
        /// <param name="community"></param>
        public PrinterChoose(string deviceName, string sysname, IPAddress targetIp, int tonerLevel, bool ignoreDrumUnit, string community)
        {

            this.deviceName = deviceName;
            this.targetIp = targetIp;
            this.tonerLevel = tonerLevel;
            this.sysname = sysname;
            // The only path that changes the community string from "public".
            this.community = community;

            try
            {
                initDrumUnitIgnoreList();
                ignoreDrum = ignoreDrumUnit;
            }
            catch (Exception)
            {
            }
            deviceSelect();
        }

        /// <summary>
        /// Gets the error list.
        /// </summary>
        /// <value>The error list.</value>
        public List<string> ErrorList
        {
            get { return errorList; }
        }

        /// <summary>
        /// Gets the success list.
        /// </summary>
        /// <value>The success list.</value>
        public List<string> SuccessList
        {
            get { return successList; }
        }

        /// <summary>
        /// Holds the percentages per supply from whichever routine last created a measurement
        /// during construction.
        /// </summary>
        public MeasurementValues MeasurementValue
        {
            get { return measurementValue; }
        }

        /// <summary>
        /// initializes the ignore names list
        /// </summary>
        private void initDrumUnitIgnoreList()
        {
            // Entries are compared as substrings of the lowered unit name, so a description such
            // as "Black Photo Drum" matches "photo drum".
            ignoreNames = new List<string>();
            ignoreNames.Add("drum unit");
            ignoreNames.Add("imaging drum");
            ignoreNames.Add("drum cartrigde");
            ignoreNames.Add("photoconductive drum");
            ignoreNames.Add("photo drum");
            ignoreNames.Add("fototrommel");
        }

        /// <summary>
        /// determines if we should ignore a unit
        /// </summary>
        /// <param name="unitName">name of the current unit</param>
        /// <returns>true if it should be ignored</returns>
        private bool ignoreDrumUnit(string unitName)
        {
            // Returns false for an empty ignoreNames list. A null unitName throws, and the
            // callers' try blocks swallow that, so such a supply is then measured.
            bool result = false;

            foreach (string _currentIgnoreName in ignoreNames)
            {
                // Example: "Cyan Imaging Drum" lowers to "cyan imaging drum", which contains
                // "imaging drum", so the loop stops at that entry and returns true.
                if (unitName.ToLower().Contains(_currentIgnoreName))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Hps the color laser method.
        /// </summary>
        /// <returns></returns>
        private bool hpColorLaserMethod()
        {
            // Builds Printer-MIB supply OIDs for each named supply and measures them. maxOID
            // receives the .9 (level) column and atmOID the .8 (max capacity) column. They are
            // passed swapped, so inside percentValueMethod the parameter atm holds the level and
            // max holds the capacity.
            var maxOID = new List<OID>();
            var atmOID = new List<OID>();
            var kindOID = new List<OID>();
            //maxSupply 1.3.6.1.2.1.43.11.1.1.8.1
            var stdTonerNames = getStandardTonerNames();
            // The default threshold is 15 percent when no positive tonerLevel was given. With
            // tonerLevel 20 the threshold is 20.
            int _currentTonerLevel = 15;

            if (tonerLevel > 0)
            {
                _currentTonerLevel = tonerLevel;
            }

            if (stdTonerNames.Count > 0)
            {
                // The index also moves past names skipped here, so each supply is read at its own
                // row. Rows with an empty value are left out in getStandardTonerNames and still
                // shift later supplies onto lower row numbers.
                int _currentIndex = 1;

                foreach (string _currentTonerNames in stdTonerNames)
                {
                    try
                    {
                        // Drum rows are skipped only when ignoreDrum is set, while any name
                        // containing "Toner Collection Unit" (case-sensitive) is always skipped.
                        // Both still advance the row index.
                        if ((ignoreDrum && ignoreDrumUnit(_currentTonerNames)) || _currentTonerNames.Contains("Toner Collection Unit"))
                        {
                            _currentIndex++;
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Row example: the third kept position gives .9.1.3, .8.1.3 and .7.1.3 (level,
                    // max capacity and supply unit of that row).
                    maxOID.Add(new OID(".1.3.6.1.2.1.43.11.1.1.9.1." + _currentIndex, _currentTonerNames));
                    atmOID.Add(new OID(".1.3.6.1.2.1.43.11.1.1.8.1." + _currentIndex, _currentTonerNames));
                    kindOID.Add(new OID(".1.3.6.1.2.1.43.11.1.1.7.1." + _currentIndex, _currentTonerNames));

                    _currentIndex++;
                }
                // && short-circuits, so standardSuppliesLevelMethod runs only when
                // percentValueMethod returned true, and the result is true only if both failed.
                // When percentValueMethod succeeds, its block is already in one of the lists.
                return percentValueMethod(atmOID, maxOID, _currentTonerLevel, kindOID) && standardSuppliesLevelMethod();
            }
            // No descriptions were read, so only the single level of the first supply row is
            // tried.
            return standardSuppliesLevelMethod();
        }
        private List<string> getStandardTonerNames()
        {
            // Printer-MIB supply description column. Only rows 1 to 9 are probed, so supplies past
            // row 9 are never measured.
            string oidValue = ".1.3.6.1.2.1.43.11.1.1.6.1.";
            List<string> returnValue = new List<string>();

            string value = string.Empty;

            for (int i = 1; i < 10; i++)
            {
                value = string.Empty;

                try
                {
                    // A read that throws ends the scan. If row 5 throws, the names from rows 1 to
                    // 4 are returned and rows 6 to 9 are not tried.
                    value = snmp.getSNMPValue(targetIp, oidValue + i, community);
                }
                catch (Exception)
                {
                    return returnValue;
                }

                // Waste toner collection units are kept so later rows keep their numbers. The
                // callers skip them, so they are never compared against the low-toner threshold.
                if (value != string.Empty)
                {
                    returnValue.Add(value);
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Ricohs the method.
        /// </summary>
        /// <returns></returns>
        private bool ricohMethod()
        {
            // Reads four fixed rows of a Ricoh private table and treats each value as a remaining
            // percentage. The names are only labels for the report and the measurement keys.
            var values = new List<OID>();

            int _currentTonerLevel = 10;

            if (tonerLevel > 0)
            {
                _currentTonerLevel = tonerLevel;
            }





            values.Add(new OID(".1.3.6.1.4.1.367.3.2.1.2.24.1.1.5.1 ", "Black Toner"));
            values.Add(new OID(".1.3.6.1.4.1.367.3.2.1.2.24.1.1.5.2 ", "Cyan Toner"));
            values.Add(new OID(".1.3.6.1.4.1.367.3.2.1.2.24.1.1.5.3 ", "Magenta Toner"));
            values.Add(new OID(".1.3.6.1.4.1.367.3.2.1.2.24.1.1.5.4 ", "Yellow Toner"));

            // A true result, from an unreadable row or a value outside the expected range, makes
            // deviceSelect try hpColorLaserMethod.
            return percentRicohValueMethod(values, _currentTonerLevel);
        }

        private bool getOKITonerStatus()
        {
            // Walks OKI private tables for toner, drum (unless ignoreDrum is set), transfer, fuser
            // and waste box, pairing rows of the description, current and max columns by their
            // position in each walk. Any exception, or an empty toner column, hands over to
            // hpColorLaserMethod, whose return value becomes the result. Otherwise all tables go
            // into one block and the method returns false.
            try
            {

                string _baseOid = ".1.3.6.1.4.1.2001.1.1.1.1.100.3.1";
                string _descriptionOID = ".1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.2.";
                string _currentAmountOID = ".1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.";
                string _maxAmountOID = ".1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.4.";




                /*SpecialDescription	.1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.2 (banding,black,cyan,….)
                 * shipToCapacity	.1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3
                 * shipCapacity	.1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.4*/
                bool _bErrorFound = false;

                //delete old messages 
                StringBuilder _errorString = new StringBuilder();

                // The device name heads the block, and each supply from every table adds one line
                // below it.
                _errorString.AppendLine(deviceName);

                //create a object for the measurement values and set the optimal value
                measurementValue = new MeasurementValues(100, tonerLevel, MeasurementUnit.Percent);


                // SNMP v1 walk. _snmpPort fills the timeout parameter of Messenger.Walk, so it
                // means 10000 ms, and the port actually used is the 161 in the endpoint.
                Lextm.SharpSnmpLib.VersionCode _snmpVersion = Lextm.SharpSnmpLib.VersionCode.V1;
                int _snmpPort = 10000;
                Lextm.SharpSnmpLib.Messaging.WalkMode _snmpMode = Lextm.SharpSnmpLib.Messaging.WalkMode.WithinSubtree;
                // This one list is reused by all five walks and never cleared, so later walks
                // append to the earlier rows. The column prefix filters keep each table's rows
                // apart.
                System.Collections.Generic.IList<Lextm.SharpSnmpLib.Variable> _snmpList = new System.Collections.Generic.List<Lextm.SharpSnmpLib.Variable>();

                // universe OID
                Lextm.SharpSnmpLib.ObjectIdentifier _currentOID = new Lextm.SharpSnmpLib.ObjectIdentifier(_baseOid);

                System.Net.IPEndPoint _currentIpEndPoint = new System.Net.IPEndPoint(targetIp, 161);

                // WithinSubtree stops the walk once it leaves the subtree under the base OID.
                Lextm.SharpSnmpLib.Messaging.Messenger.Walk(_snmpVersion, _currentIpEndPoint, new Lextm.SharpSnmpLib.OctetString(community), _currentOID, _snmpList, _snmpPort, _snmpMode);



                #region Toner
                var descriptionList = new List<string>();
                var currentAmountList = new List<int>();
                var maxAmountList = new List<int>();

                // get all values with that OID
                foreach (Lextm.SharpSnmpLib.Variable _currentSNMP in _snmpList)
                {

                    // The tests are independent, but a row's OID matches at most one prefix,
                    // because the column numbers differ and each prefix ends with a dot.
                    if (_currentSNMP.Id.ToString().StartsWith(_descriptionOID))
                    {
                        log4.Debug("desc : " + _currentSNMP.Id?.ToString() + " raw: " + _currentSNMP.Data.ToString());
                        descriptionList.Add(_currentSNMP.Data.ToString());
                    }

                    if (_currentSNMP.Id.ToString().StartsWith(_currentAmountOID))
                    {
                        // int.Parse throws on a non-numeric value, which sends the whole routine
                        // to the catch and the HP fallback.
                        currentAmountList.Add(int.Parse(_currentSNMP.Data.ToString()));
                    }

                    if (_currentSNMP.Id.ToString().StartsWith(_maxAmountOID))
                    {
                        maxAmountList.Add(int.Parse(_currentSNMP.Data.ToString()));
                    }
                }
                log4.Debug("desc length:" + descriptionList.Count);
                log4.Debug("cur length:" + currentAmountList.Count);
                log4.Debug("max length:" + maxAmountList.Count);

                // Without all three columns there is nothing to pair, so the generic Printer-MIB
                // route decides instead.
                if (descriptionList.Count == 0 || currentAmountList.Count == 0 || maxAmountList.Count == 0)
                {
                    return hpColorLaserMethod();
                }

                int _counter = 0;
                foreach (string listElement in descriptionList)
                {
                    // Rows are paired by list position: current 350 and max 1000 give 35.0%. A max
                    // of 0 gives infinity or NaN rather than an exception, and a shorter current
                    // or max list throws an index error that the catch below handles.
                    double currentPercent = (currentAmountList[_counter] / (double)maxAmountList[_counter]) * 100;
                    currentPercent = Math.Round(currentPercent, 1);

                    // Negative results are clamped to 0, so they are reported as empty rather than
                    // as a negative percentage.
                    if (currentPercent < 0)
                    {
                        currentPercent = 0;
                    }

                    // Compares against the raw tonerLevel field, with no default substituted, and
                    // the test is strict, so a value equal to the threshold is ok.
                    if (currentPercent < tonerLevel)
                    {
                        _bErrorFound = true;
                        _errorString.AppendLine(listElement + " almost empty " + currentPercent.ToString("N2") + "%");
                    }
                    else
                    {
                        _errorString.AppendLine(listElement + " status ok " + currentPercent.ToString("N2") + "%");
                    }

                    // Keys are the description strings as the device returned them. Unlike the
                    // Printer-MIB routines, they are not passed through AdjustInput.
                    measurementValue.setValue(listElement, currentPercent);
                    _counter++;
                }
                #endregion

                // Holds the last value seen in the table's column 10, and that value applies to
                // every row of the same table.
                string direction = string.Empty;

                if (!ignoreDrum)
                {
                    #region Drum

                    string _baseOid_drum = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.";
                    string _descriptionOID_drum = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.2.";
                    string _currentAmountOID_drum = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.";
                    string _maxAmountOID_drum = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.4.";
                    string _basefieldy = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.10.";

                    _currentOID = new Lextm.SharpSnmpLib.ObjectIdentifier(_baseOid_drum);
                    // Appends the drum rows to _snmpList. The filters below pick only the drum
                    // columns, so the toner rows still in the list are passed over.
                    Lextm.SharpSnmpLib.Messaging.Messenger.Walk(_snmpVersion, _currentIpEndPoint, new Lextm.SharpSnmpLib.OctetString(community), _currentOID, _snmpList, _snmpPort, _snmpMode);

                    descriptionList = new List<string>();
                    currentAmountList = new List<int>();
                    maxAmountList = new List<int>();
                    direction = string.Empty;

                    // get all values with that OID
                    _counter = 0;
                    foreach (Lextm.SharpSnmpLib.Variable _currentSNMP in _snmpList)
                    {

                        if (_currentSNMP.Id.ToString().StartsWith(_descriptionOID_drum))
                        {
                            descriptionList.Add(_currentSNMP.Data.ToString());
                        }

                        if (_currentSNMP.Id.ToString().StartsWith(_currentAmountOID_drum))
                        {
                            currentAmountList.Add(int.Parse(_currentSNMP.Data.ToString()));
                        }

                        if (_currentSNMP.Id.ToString().StartsWith(_maxAmountOID_drum))
                        {
                            maxAmountList.Add(int.Parse(_currentSNMP.Data.ToString()));
                        }
                        if (_currentSNMP.Id.ToString().StartsWith(_basefieldy))
                        {
                            direction = _currentSNMP.Data.ToString();
                        }
                    }
                    foreach (string listElement in descriptionList)
                    {
                        // Same pairing by position as for toner. _counter was reset to 0 before
                        // the walk, so the drum rows start at index 0.
                        double currentPercent = (currentAmountList[_counter] / (double)maxAmountList[_counter]) * 100;
                        currentPercent = Math.Round(currentPercent, 1);

                        // When the direction text contains "up", the counter is taken as used
                        // life: 300 of 1000 is 30% and becomes 70% remaining.
                        if (direction.ToLower().Contains("up"))
                        {
                            currentPercent = 100 - currentPercent;
                        }

                        // Clamping after the inversion also covers counters above max: 1200 of
                        // 1000 gives 120, inverts to -20 and is reported as 0.
                        if (currentPercent < 0)
                        {
                            currentPercent = 0;
                        }

                        if (currentPercent < tonerLevel)
                        {
                            _bErrorFound = true;
                            _errorString.AppendLine("Drum Unit " + listElement + " almost empty " + currentPercent.ToString("N2") + "%");
                        }
                        else
                        {
                            _errorString.AppendLine("Drum Unit " + listElement + " status ok " + currentPercent.ToString("N2") + "%");
                        }

                        // Drum keys and lines get a "Drum Unit " prefix, which keeps them apart
                        // from toner rows with the same description.
                        measurementValue.setValue("Drum Unit " + listElement, currentPercent);
                        _counter++;
                    }
                    #endregion
                }

                #region transfer
                // The transfer table is read whether or not ignoreDrum is set.
                string _baseOidtransfer = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1";
                string _descriptionOID_transfer = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.2.";
                string _currentAmountOID_transfer = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.3.";
                string _maxAmountOID_transfer = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.4.";
                string _basefieldytransfer = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.10.";

                // Lists and direction are reset so that values from the drum table cannot carry
                // into this table.
                descriptionList = new List<string>();
                currentAmountList = new List<int>();
                maxAmountList = new List<int>();
                direction = string.Empty;

                _currentOID = new Lextm.SharpSnmpLib.ObjectIdentifier(_baseOidtransfer);
                Lextm.SharpSnmpLib.Messaging.Messenger.Walk(_snmpVersion, _currentIpEndPoint, new Lextm.SharpSnmpLib.OctetString(community), _currentOID, _snmpList, _snmpPort, _snmpMode);

                // get all values with that OID
                foreach (Lextm.SharpSnmpLib.Variable _currentSNMP in _snmpList)
                {

                    if (_currentSNMP.Id.ToString().StartsWith(_descriptionOID_transfer))
                    {
                        descriptionList.Add(_currentSNMP.Data.ToString());
                    }

                    if (_currentSNMP.Id.ToString().StartsWith(_currentAmountOID_transfer))
                    {
                        currentAmountList.Add(int.Parse(_currentSNMP.Data.ToString()));
                    }

                    if (_currentSNMP.Id.ToString().StartsWith(_maxAmountOID_transfer))
                    {
                        maxAmountList.Add(int.Parse(_currentSNMP.Data.ToString()));
                    }

                    if (_currentSNMP.Id.ToString().StartsWith(_basefieldytransfer))
                    {
                        direction = _currentSNMP.Data.ToString();
                    }
                }
                _counter = 0;
                foreach (string listElement in descriptionList)
                {
                    double currentPercent = (currentAmountList[_counter] / (double)maxAmountList[_counter]) * 100;
                    currentPercent = Math.Round(currentPercent, 1);

                    log4.Debug("Direction is " + direction);
                    if (direction.ToLower().Contains("up"))
                    {
                        currentPercent = 100 - currentPercent;
                    }

                    if (currentPercent < 0)
                    {
                        currentPercent = 0;
                    }

                    if (currentPercent < tonerLevel)
                    {
                        _bErrorFound = true;
                        _errorString.AppendLine(listElement + " almost empty " + currentPercent.ToString("N2") + "%");
                    }
                    else
                    {
                        _errorString.AppendLine(listElement + " status ok " + currentPercent.ToString("N2") + "%");
                    }

                    measurementValue.setValue(listElement, currentPercent);
                    _counter++;
                }

                #endregion


                #region fuser

                // Same pattern as the transfer table, including inversion by the direction column.
                string _fuseroid = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1";
                string _descriptionOID_fuser = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.2.";
                string _currentAmountOID_fuser = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.3.";
                string _maxAmountOID_fuser = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.4.";
                string _basefieldyfuser = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.10.";

                descriptionList = new List<string>();
                currentAmountList = new List<int>();
                maxAmountList = new List<int>();
                direction = string.Empty;

                _currentOID = new Lextm.SharpSnmpLib.ObjectIdentifier(_fuseroid);
                Lextm.SharpSnmpLib.Messaging.Messenger.Walk(_snmpVersion, _currentIpEndPoint, new Lextm.SharpSnmpLib.OctetString(community), _currentOID, _snmpList, _snmpPort, _snmpMode);

                // get all values with that OID
                foreach (Lextm.SharpSnmpLib.Variable _currentSNMP in _snmpList)
                {

                    if (_currentSNMP.Id.ToString().StartsWith(_descriptionOID_fuser))
                    {
                        descriptionList.Add(_currentSNMP.Data.ToString());
                    }

                    if (_currentSNMP.Id.ToString().StartsWith(_currentAmountOID_fuser))
                    {
                        currentAmountList.Add(int.Parse(_currentSNMP.Data.ToString()));
                    }

                    if (_currentSNMP.Id.ToString().StartsWith(_maxAmountOID_fuser))
                    {
                        maxAmountList.Add(int.Parse(_currentSNMP.Data.ToString()));
                    }
                    if (_currentSNMP.Id.ToString().StartsWith(_basefieldyfuser))
                    {
                        direction = _currentSNMP.Data.ToString();
                    }

                }
                _counter = 0;
                foreach (string listElement in descriptionList)
                {
                    double currentPercent = (currentAmountList[_counter] / (double)maxAmountList[_counter]) * 100;
                    currentPercent = Math.Round(currentPercent, 1);

                    log4.Debug("Direction is " + direction);
                    if (direction.ToLower().Contains("up"))
                    {
                        currentPercent = 100 - currentPercent;
                    }

                    if (currentPercent < 0)
                    {
                        currentPercent = 0;
                    }

                    if (currentPercent < tonerLevel)
                    {
                        _bErrorFound = true;
                        _errorString.AppendLine(listElement + " almost empty " + currentPercent.ToString("N2") + "%");
                    }
                    else
                    {
                        _errorString.AppendLine(listElement + " status ok " + currentPercent.ToString("N2") + "%");
                    }

                    measurementValue.setValue(listElement, currentPercent);
                    _counter++;
                }
                #endregion

                #region wastebox
                // This table has no direction column in the code, so its percentage is used as
                // read and only clamped at 0.
                string _wasteoid = ".1.3.6.1.4.1.2001.1.1.1.1.100.8.1";
                string _descriptionOID_waste = ".1.3.6.1.4.1.2001.1.1.1.1.100.8.1.1.2.";
                string _currentAmountOID_waste = ".1.3.6.1.4.1.2001.1.1.1.1.100.8.1.1.3.";
                string _maxAmountOID_waste = ".1.3.6.1.4.1.2001.1.1.1.1.100.8.1.1.4.";

                _currentOID = new Lextm.SharpSnmpLib.ObjectIdentifier(_wasteoid);
                Lextm.SharpSnmpLib.Messaging.Messenger.Walk(_snmpVersion, _currentIpEndPoint, new Lextm.SharpSnmpLib.OctetString(community), _currentOID, _snmpList, _snmpPort, _snmpMode);

                descriptionList = new List<string>();
                currentAmountList = new List<int>();
                maxAmountList = new List<int>();

                foreach (Lextm.SharpSnmpLib.Variable _currentSNMP in _snmpList)
                {

                    if (_currentSNMP.Id.ToString().StartsWith(_descriptionOID_waste))
                    {
                        descriptionList.Add(_currentSNMP.Data.ToString());
                    }

                    if (_currentSNMP.Id.ToString().StartsWith(_currentAmountOID_waste))
                    {
                        currentAmountList.Add(int.Parse(_currentSNMP.Data.ToString()));
                    }

                    if (_currentSNMP.Id.ToString().StartsWith(_maxAmountOID_waste))
                    {
                        maxAmountList.Add(int.Parse(_currentSNMP.Data.ToString()));
                    }
                }
                _counter = 0;
                foreach (string listElement in descriptionList)
                {
                    double currentPercent = (currentAmountList[_counter] / (double)maxAmountList[_counter]) * 100;
                    currentPercent = Math.Round(currentPercent, 1);

                    if (currentPercent < 0)
                    {
                        currentPercent = 0;
                    }

                    if (currentPercent < tonerLevel)
                    {
                        _bErrorFound = true;
                        _errorString.AppendLine(listElement + " almost empty " + currentPercent.ToString("N2") + "%");
                    }
                    else
                    {
                        _errorString.AppendLine(listElement + " status ok " + currentPercent.ToString("N2") + "%");
                    }

                    measurementValue.setValue(listElement, currentPercent);
                    _counter++;
                }
                #endregion

                // One block covers all tables, so a single low supply in any table puts the whole
                // block into errorList.
                if (_bErrorFound)
                {
                    errorList.Add(_errorString.ToString());
                }
                else
                {
                    successList.Add(_errorString.ToString());
                }

                // false means handled even when supplies are low, and deviceSelect then adds no
                // extra error line.
                return false; // method finished

            }
            catch (Exception ex)
            {
                // Partial work is abandoned: the block was never added, and the fallback replaces
                // measurementValue with a new measurement, because either percentValueMethod or
                // standardSuppliesLevelMethod creates one at its start.
                log4.Error("PrinterToner OKI method", ex);
                return hpColorLaserMethod();
            }
        }

        /// <summary>
        /// Percents the value method.
        /// </summary>
        /// <param name="max">The max.</param>
        /// <param name="atm">The atm.</param>
        /// <param name="percent">The percent.</param>
        /// <param name="kind">The kind.</param>
        /// <returns></returns>
        private bool percentValueMethod(List<OID> max, List<OID> atm, int percent, List<OID> kind)
        {
            // Measures each supply from three Printer-MIB reads, adds one block to a list and
            // returns false. It returns true with nothing added to the lists when any read throws,
            // a special level is unexpected or a result is out of range, so the caller can fall
            // back.
            measurementValue = new MeasurementValues(100, percent, MeasurementUnit.Percent);

            double maxValue = 0, atmValue = 0, result = 0;
            // In the Printer-MIB supply-unit column, 19 is percent, so the level is then used
            // directly without dividing by the capacity.
            double kindValue = 0;//if kindvalue == 19 then values are shown in percent
            bool errorFound = false;
            StringBuilder errorString = new StringBuilder();
            errorString.AppendLine(deviceName);
            for (int i = 0; i < atm.Count; i++)
            {
                try
                {
                    // Any unreadable value aborts all supplies, which discards the lines already
                    // built for earlier ones.
                    atmValue = int.Parse(snmp.getSNMPValue(targetIp, atm[i].Oid, community));
                }
                catch (Exception)
                {
                    return true;
                }
                try
                {
                    maxValue = int.Parse(snmp.getSNMPValue(targetIp, max[i].Oid, community));
                }
                catch (Exception)
                {
                    return true;
                }

                try
                {
                    kindValue = int.Parse(snmp.getSNMPValue(targetIp, kind[i].Oid, community));
                }
                catch (Exception)
                {
                    return true;
                }

                // Levels of 0 or below are Printer-MIB special values. -3 means some supply
                // remains and -2 unknown, and neither stores a measurement value. -1 and any other
                // negative level reach default and fail the whole method.
                if (atmValue <= 0)
                {
                    switch ((int)atmValue)
                    {
                        case -3:
                            result = 100;
                            errorString.AppendLine(max[i].OidName + ": Toner status ok");
                            continue;
                        case -2:
                            result = 50; //unknown value
                            // Reports the unknown level only when paper-out or paper-jam is set. A
                            // jam is tested first and its continue skips the paper-out line. If a
                            // read throws, the supply is passed over with no line.
                            int iPaperOutOid = 0;
                            try
                            {
                                //check if the paperout value is set to determine why the unknown percentvalue
                                iPaperOutOid = int.Parse(snmp.getSNMPValue(targetIp, PAPER_OUT, community));

                                if (int.Parse(snmp.getSNMPValue(targetIp, PAPER_JAM, community)) != 0)
                                {
                                    errorString.AppendLine(max[i].OidName + ":Toner Status unknown due to paperjam");
                                    continue;
                                }

                                if (iPaperOutOid != 0)
                                {
                                    errorString.AppendLine(max[i].OidName + ":Toner Status unknown due to paper out");
                                }

                            }
                            catch (Exception)
                            {
                            }
                            continue;
                        // Zero counts as empty and marks an error, but like the other special
                        // values it stores no measurement.
                        case 0:
                            errorFound = true;
                            result = 0;
                            errorString.AppendLine(max[i].OidName + ": Toner status empty");
                            continue;
                        default:
                            return true;
                    }
                }

                if (kindValue == 19)
                {
                    result = atmValue;
                }
                else
                {
                    // Example: level 1500 of capacity 5000 gives 30%, so with a threshold of 15
                    // the line reads "status ok". A positive level over a capacity of 0 gives
                    // infinity, which the range check below rejects.
                    result = atmValue / maxValue * 100;
                }
                log4.Debug("atmValue: " + atmValue + " maxValue:" + maxValue);
                log4.Debug("oidname:" + max[i].OidName);
                if (result > 100 || result < 0)
                {
                    errorString = new StringBuilder();
                    return true;
                }
                // The test is strict, so a supply exactly at the threshold is reported as ok.
                if (result < percent)
                {
                    errorFound = true;
                    errorString.AppendLine(max[i].OidName + " almost empty " + result.ToString("N2") + "%");
                }
                else
                {
                    errorString.AppendLine(max[i].OidName + " status ok " + result.ToString("N2") + "%");
                }


                // Keys are the descriptions stripped by AdjustInput: "Cyan (C)" becomes "Cyan C".
                measurementValue.setValue(AdjustInput(max[i].OidName), result);
            }
            if (errorFound)
            {
                errorList.Add(errorString.ToString());
            }
            else
            {
                successList.Add(errorString.ToString());
            }

            return false;
        }

        private bool percentValueMethodSharp(List<OID> max, List<OID> atm, int percent, List<OID> kind)
        {
            // Same as percentValueMethod except that a level of 0 or below with unit 19 bypasses
            // the special-value switch. A 0 then counts as 0%, which is low, and a negative value
            // fails the range check and returns true.
            measurementValue = new MeasurementValues(100, percent, MeasurementUnit.Percent);

            double maxValue = 0, atmValue = 0, result = 0;
            double kindValue = 0;//if kindvalue == 19 then values are shown in percent
            bool errorFound = false;
            StringBuilder errorString = new StringBuilder();
            errorString.AppendLine(deviceName);
            for (int i = 0; i < atm.Count; i++)
            {
                try
                {
                    atmValue = int.Parse(snmp.getSNMPValue(targetIp, atm[i].Oid, community));
                }
                catch (Exception)
                {
                    return true;
                }
                try
                {
                    maxValue = int.Parse(snmp.getSNMPValue(targetIp, max[i].Oid, community));
                }
                catch (Exception)
                {
                    return true;
                }

                try
                {
                    kindValue = int.Parse(snmp.getSNMPValue(targetIp, kind[i].Oid, community));
                }
                catch (Exception)
                {
                    return true;
                }

                if (atmValue <= 0 && kindValue != 19)
                {
                    switch ((int)atmValue)
                    {
                        case -3:
                            result = 100;
                            errorString.AppendLine(max[i].OidName + ": Toner status ok");
                            continue;
                        case -2:
                            result = 50; //unknown value
                            int iPaperOutOid = 0;
                            try
                            {
                                //check if the paperout value is set to determine why the unknown percentvalue
                                iPaperOutOid = int.Parse(snmp.getSNMPValue(targetIp, PAPER_OUT, community));

                                if (int.Parse(snmp.getSNMPValue(targetIp, PAPER_JAM, community)) != 0)
                                {
                                    errorString.AppendLine(max[i].OidName + ":Toner Status unknown due to paperjam");
                                    continue;
                                }

                                if (iPaperOutOid != 0)
                                {
                                    errorString.AppendLine(max[i].OidName + ":Toner Status unknown due to paper out");
                                }

                            }
                            catch (Exception)
                            {
                            }
                            continue;
                        case 0:
                            errorFound = true;
                            result = 0;
                            errorString.AppendLine(max[i].OidName + ": Toner status empty");
                            continue;
                        default:
                            return true;
                    }
                }

                if (kindValue == 19)
                {
                    result = atmValue;
                }
                else
                {
                    result = atmValue / maxValue * 100;
                }
                log4.Debug("atmValue: " + atmValue + " maxValue:" + maxValue);
                log4.Debug("oidname:" + max[i].OidName);
                if (result > 100 || result < 0)
                {
                    errorString = new StringBuilder();
                    return true;
                }
                if (result < percent)
                {
                    errorFound = true;
                    errorString.AppendLine(max[i].OidName + " almost empty " + result.ToString("N2") + "%");
                }
                else
                {
                    errorString.AppendLine(max[i].OidName + " status ok " + result.ToString("N2") + "%");
                }


                measurementValue.setValue(AdjustInput(max[i].OidName), result);
            }
            if (errorFound)
            {
                errorList.Add(errorString.ToString());
            }
            else
            {
                successList.Add(errorString.ToString());
            }

            return false;
        }

        private string AdjustInput(string input)
        {
            // Keeps only ASCII letters, digits, spaces and '*'. Accented letters, punctuation and
            // other characters are removed.
            return System.Text.RegularExpressions.Regex.Replace(input, "[^a-zA-Z0-9 *]", string.Empty);
        }
        /// <summary>
        /// Percents the ricoh value method.
        /// </summary>
        /// <param name="atm">The atm.</param>
        /// <param name="percent">The percent.</param>
        /// <returns></returns>
        private bool percentRicohValueMethod(List<OID> atm, int percent)
        {
            // Values 1 to 100 are treated as remaining percent, -100 is reported as almost empty
            // and 0 as empty. Any other negative value, or one above 100, fails the whole method
            // with nothing added. Values that pass, including -100, are stored in the measurement
            // as read.
            measurementValue = new MeasurementValues(100, percent, MeasurementUnit.Percent);

            int atmValue = 0;
            bool errorFound = false;
            StringBuilder errorString = new StringBuilder();
            errorString.AppendLine(deviceName);
            for (int i = 0; i < atm.Count; i++)
            {
                try
                {
                    atmValue = int.Parse(snmp.getSNMPValue(targetIp, atm[i].Oid, community));
                }
                catch (Exception)
                {
                    return true;
                }
                // Example: with threshold 10, a value of 8 gives "almost empty" with no number,
                // while 60 gives "status ok 60.00%".
                if (atmValue == -100)
                {
                    errorFound = true;
                    errorString.AppendLine(atm[i].OidName + " almost empty ");
                }
                else if (atmValue == 0)
                {
                    errorFound = true;
                    errorString.AppendLine(atm[i].OidName + " empty ");
                }
                else if (atmValue < 0 || atmValue > 100)
                {
                    errorString = new StringBuilder();
                    return true;
                }
                else if (atmValue < percent)
                {
                    errorFound = true;
                    errorString.AppendLine(atm[i].OidName + " almost empty ");
                }
                else
                {
                    errorString.AppendLine(atm[i].OidName + " status ok " + atmValue.ToString("N2") + "%");
                }
                measurementValue.setValue(atm[i].OidName, atmValue);
            }

            if (errorFound)
            {
                errorList.Add(errorString.ToString());
            }
            else
            {
                successList.Add(errorString.ToString());
            }

            return false;
        }

        /// <summary>
        /// this method was used because of special Brother OIDS that does not work with the standard,
        /// check on the status if a toner does not work
        ///For Fuser and Drum & PF: The lifetime value is shown in 1/100%. Thus when the value shows 1200,
        /// it is 12.00%. High-yield consumable products contain a marking in their label indicating their
        /// lifetime value. For example, a fuser shows "1200-type1" which means it is a product of
        ///high-yield type and 12% has been utilized in 1200 values.
        /// </summary>
        /// <returns></returns>
        private bool brotherSpecialParameterMethod(int percent)
        {
            // Reads one Brother private OctetString, splits it into hex byte pairs and scans every
            // position for record tags: 31 for the toner status flag, 6A and 6B for fuser life, 6F
            // for toner. Each record is the tag, a 01 marker, a length byte and then that many
            // value bytes, which getCounterValue reads. Falls back to hpColorLaserMethod when the
            // value cannot be read, a record cannot be parsed or no toner record was found.
            log4.Debug("entered brother new");
            var tonerStatusTag = new OID(".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.8.0", "specialfield");
            // The second constructor argument is 0 here, where the other routines pass their
            // threshold.
            measurementValue = new MeasurementValues(100, 0, MeasurementUnit.Percent);

            string[] valuesArray = null;
            bool errorFound = false;
            StringBuilder errorString = new StringBuilder();
            errorString.AppendLine(deviceName);
            bool tonerFound = false;
            try
            {
                log4.Debug("entered brother try");
                //hexstring is an OctedString from a raw value
                Lextm.SharpSnmpLib.OctetString _current = new Lextm.SharpSnmpLib.OctetString(snmp.getSNMPValueRAW(targetIp, tonerStatusTag.Oid, community).ToString());

                //a 16bit string that looks like '8KT08HD3TB006S008L00MK01'
                //a counter value is behind 6f,6e and 6b


                //00 01 HM level (percent) 00-100 for fuser,drum, etc
                valuesArray = splitBrotherRawValue(_current.ToHexString());
            }
            catch (Exception ex)
            {
                log4.Error("PrinterToner in BrotherMethod 1", ex);
                return hpColorLaserMethod();
            }
            try
            {
                #region 16bit


                for (int i = 0; i < valuesArray.Length; i++)
                {
                    
                    switch (valuesArray[i])
                    {
                        case "0x31":
                        case "31":

                            {
                                // Only the first status record is used, and later 31 bytes are
                                // passed over.
                                if (tonerFound)
                                {
                                    continue;
                                }

                                log4.Debug("inside toner status info");

                                // Status values are read as plain numbers, with no division by
                                // 100. Flags 1 to 4 map to stored levels 100, 20, 1 and 0, and
                                // flags 2 to 4 mark an error whatever the threshold. Any other
                                // flag adds no line but still marks the toner as found.
                                int statusFlag = getCounterValue(valuesArray, i, true);
                                switch (statusFlag)
                                {
                                    case 1:
                                        errorString.AppendLine("Toner status is OK, FULL");
                                        measurementValue.setValue("Toner status", 100);
                                        break;
                                    case 2:
                                        errorFound = true;
                                        errorString.AppendLine("Toner status is LOW");
                                        measurementValue.setValue("Toner status", 20);
                                        break;
                                    case 3:
                                        errorFound = true;
                                        errorString.AppendLine("Toner status is EMPTY");
                                        measurementValue.setValue("Toner status", 1);
                                        break;
                                    case 4:
                                        errorFound = true;
                                        errorString.AppendLine("No Toner cartridge inserted!!!");
                                        measurementValue.setValue("Toner status", 0);
                                        break;

                                }
                                tonerFound = true;

                                continue;
                            }
                        case "0x6A":
                        case "6A"://fuser
                            {
                                log4.Debug("inside 6A");
                                // Life counters are in hundredths of a percent, so getCounterValue
                                // divides by 100 with integer truncation: 1234 becomes 12.
                                int onGoing = getCounterValue(valuesArray, i, false);
                                if (onGoing == -1)
                                {
                                    continue;
                                }
                                measurementValue.setValue("Fuser Life", onGoing);

                                if (onGoing < percent)
                                {
                                    errorFound = true;
                                    errorString.AppendLine("Fuser life too low: " + onGoing + "%");
                                }
                                else
                                {
                                    errorString.AppendLine("Fuser life ok: " + onGoing + "%");
                                }
                                continue;
                            }
                        case "0x6B":
                        case "6B"://fuser
                            {
                                log4.Debug("inside 6B");
                                int yOnWay = getCounterValue(valuesArray, i, false);
                                if (yOnWay == -1)
                                {
                                    continue;
                                }

                                // Both 6A and 6B store under "Fuser Life", so when both occur the
                                // later one overwrites the measurement while both lines stay in
                                // the report.
                                measurementValue.setValue("Fuser Life", yOnWay);
                                if (yOnWay < percent)
                                {
                                    errorFound = true;
                                    errorString.AppendLine("Fuser life too low: " + yOnWay + "%");
                                }
                                else
                                {
                                    errorString.AppendLine("Fuser life ok: " + yOnWay + "%");
                                }

                                continue;
                            }
                        case "0x6F":
                        case "6F"://toner
                            // Only 6F leaves the switch with break and reaches the toner handling
                            // below. Every other case continues to the next byte.
                            break;
                        default:
                            continue;
                    }

                    // Marked as found before parsing, so a toner record with marker 00 still
                    // prevents the fallback even though it writes no toner line.
                    tonerFound = true;
                    log4.Debug("inside toner getCounter");
                    int moep = getCounterValue(valuesArray, i, false);

                    log4.Debug("inside toner getCounter " + moep);
                    if (moep != -1)
                    {
                        tonerFound = true;
                        measurementValue.setValue("Toner ", moep);

                        if (moep < percent)
                        {
                            errorFound = true;
                            errorString.AppendLine("Remaining Toner too low: " + moep + "%");
                        }
                        else
                        {
                            errorString.AppendLine("Remaining Toner ok: " + moep + "%");
                        }
                    }



                }
                #endregion
            }
            catch (Exception ex)
            {
                log4.Error("PrinterToner in BrotherMethod", ex);
                return hpColorLaserMethod();
            }

            //check if the value are strings, if so -> drum unit, because drum unit is not
            //shown anywhere in the 16 oids
            if (!ignoreDrum)
            {
                try
                {
                    string oidDesc = ".1.3.6.1.2.1.43.11.1.1.6.1.";
                    string oidDrumUnitPercent = ".1.3.6.1.2.1.43.11.1.1.8.1.";
                    string oidDrumUnitMax = ".1.3.6.1.2.1.43.11.1.1.9.1.";
                    string value = string.Empty;

                    // Drum life comes from the standard Printer-MIB rows 1 to 9, not from the
                    // Brother record. A row whose description contains "Drum" (case-sensitive) is
                    // measured, and errors in any one row are swallowed.
                    for (int i = 1; i < 10; i++)
                    {

                        try
                        {
                            value = snmp.getSNMPValue(targetIp, oidDesc + i, community);

                            if (value.Contains("Drum"))
                            {
                                // currentValue reads the level column (.9) and maxValue the
                                // capacity column (.8), so 6000 of 30000 gives 20%. Results out of
                                // range, including infinity from a capacity of 0, are logged and
                                // skipped.
                                int currentValue = int.Parse(snmp.getSNMPValue(targetIp, oidDrumUnitMax + i, community));
                                int maxValue = int.Parse(snmp.getSNMPValue(targetIp, oidDrumUnitPercent + i, community));
                                double percentValue = (currentValue / (double)maxValue) * 100;
                                if (percentValue > 100 || percentValue < 0)
                                {
                                    log4.Debug("Brother percent value: " + percentValue + ", ignore!");
                                    continue;
                                }
                                if (percentValue < percent)
                                {
                                    log4.Debug("almost empty : " + percentValue);
                                    errorFound = true;
                                    errorString.AppendLine(value + " almost empty " + percentValue.ToString("N2") + "%");
                                }
                                else
                                {
                                    errorString.AppendLine(value + " status ok " + percentValue.ToString("N2") + "%");
                                }

                                measurementValue.setValue(value, percentValue);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("PrinterToner in BrotherMethod", ex);
                    errorFound = true;
                    errorString.AppendLine("Could not read drum unit life!");
                }
            }
            log4.Debug("TonerFound : " + tonerFound);
            log4.Debug("errorString: " + errorString.ToString());
            // Without a toner record all Brother results, drum lines included, are discarded, and
            // the generic route decides the result.
            if (!tonerFound)
            {
                return hpColorLaserMethod();
            }

            if (errorFound)
            {

                errorList.Add(errorString.ToString());
            }
            else
            {
                successList.Add(errorString.ToString());
            }


            return false;
        }

        /// <summary>
        /// splits the raw value into two byte values
        /// </summary>
        /// <param name="raw"></param>
        /// <returns></returns>
        private string[] splitBrotherRawValue(string raw)
        {
            // Example: "6F0102" becomes ["6F", "01", "02"]. An odd trailing character never
            // completes a pair and is dropped.
            int x = 0;
            string temp = string.Empty;
            List<string> tList = new List<string>();

            foreach (char c in raw)
            {
                temp += c.ToString();
                x++;
                if (x == 2)
                {
                    x = 0;
                    tList.Add(temp);
                    temp = string.Empty;
                }
            }
            return tList.ToArray();
        }

        /// <summary>
        /// gets the counter value from a splited 16bit raw string/oid
        /// </summary>
        /// <param name="valuesArray"></param>
        /// <param name="i"></param>
        /// <param name="statusValue">this changes the returned value to full percent instead of 1-100 for status values</param>
        /// <returns></returns>
        private int getCounterValue(string[] valuesArray, int i, bool statusValue)
        {
            // i has to point at a tag. valuesArray[i+1] must be "01", and [i+2] gives the number
            // of value bytes. Reading past the end of the array throws, and the Brother caller
            // catches that and falls back.
            if (valuesArray[i + 1] == "01") // flag is 01 for more data length
            {
                // The length byte is parsed as a decimal number, so "02" gives 2 and a pair
                // containing a hex letter throws.
                int lenghtFlag = int.Parse(valuesArray[i + 2]);//the lenght in bytes of the counter value (behind it)
                log4.Debug("flag entered, parsed lenght");
                string currentValue = string.Empty;
                for (int j = 1; j <= lenghtFlag; j++)
                {
                    currentValue += valuesArray[i + 2 + j];
                }
                log4.Debug("converting string finsihed");
                //create dec value of hex string
                int levelValue = Convert.ToInt32(currentValue, 16);
                log4.Debug("counter value created " + levelValue);
                if (!statusValue)
                {
                    levelValue = levelValue / 100;
                }
                return levelValue;
            }
            else
            {
                log4.Debug("flag is 00");
                // -1 means no value to the callers, which skip the record.
                return -1;
            }

        }

        /// <summary>
        /// this method checks for a toner message from a printer with no percentvalues
        /// </summary>
        /// <returns>true of an error occured</returns>
        private bool standardSuppliesLevelMethod()
        {
            //Printer-MIB#prtMarkerSuppliesLevel.)
            var idsLevel = new OID(".1.3.6.1.2.1.43.11.1.1.9.1.1", "black atm");

            // Reads only row 1 of the supply level column and accepts only special values. -3
            // (some remaining) reports ok, 0 reports empty, and -2 stores 50 without a report
            // line. Any real level, a positive count included, returns true so the caller treats
            // the device as unreadable.
            measurementValue = new MeasurementValues(100, 0, MeasurementUnit.Percent);

            // A local that hides the tonerLevel field. No threshold plays any part in this method.
            int tonerLevel = 0;
            double resultLevel = 0;

            try
            {
                tonerLevel = int.Parse(snmp.getSNMPValue(targetIp, idsLevel.Oid, community));
            }
            catch (Exception)
            {
                return true;
            }

            switch (tonerLevel)
            {
                case -3:
                    resultLevel = 100;
                    successList.Add(deviceName + ": Toner Status ok");
                    break;
                case -2:
                    resultLevel = 50; //unknown value
                    break;
                case 0:
                    resultLevel = 0;
                    errorList.Add(deviceName + ": Toner empty");
                    break;
                default:
                    return true;
            }

            measurementValue.setValue("toner", resultLevel);
            return false;
        }

        private bool sharpSpecialMethod(int tonerLevel)
        {
            var maxOID = new List<OID>();
            var atmOID = new List<OID>();
            var kindOID = new List<OID>();
            //maxSupply 1.3.6.1.2.1.43.11.1.1.8.1
            var stdTonerNames = getStandardTonerNames();
            int _currentTonerLevel = 15;

            // The tonerLevel parameter hides the field, and deviceSelect passes the field's value,
            // so the defaulting to 15 works as in hpColorLaserMethod.
            if (tonerLevel > 0)
            {
                _currentTonerLevel = tonerLevel;
            }

            if (stdTonerNames.Count > 0)
            {
                int _currentIndex = 1;

                foreach (string _currentTonerNames in stdTonerNames)
                {
                    try
                    {
                        if ((ignoreDrum && ignoreDrumUnit(_currentTonerNames)) || _currentTonerNames.Contains("Toner Collection Unit"))
                        {
                            _currentIndex++;
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // Rows named "Waste" are left out of the measurement, but _currentIndex still
                    // advances below, so later supplies keep their row numbers.
                    if (!_currentTonerNames.Contains("Waste"))
                    {
                        maxOID.Add(new OID(".1.3.6.1.2.1.43.11.1.1.9.1." + _currentIndex, _currentTonerNames));
                        atmOID.Add(new OID(".1.3.6.1.2.1.43.11.1.1.8.1." + _currentIndex, _currentTonerNames));
                        kindOID.Add(new OID(".1.3.6.1.2.1.43.11.1.1.7.1." + _currentIndex, _currentTonerNames));
                    }

                    _currentIndex++;
                }
                return percentValueMethodSharp(atmOID, maxOID, _currentTonerLevel, kindOID) && standardSuppliesLevelMethod();
            }
            return standardSuppliesLevelMethod();
        }

        /// <summary>
        /// Selects the device and calls the depending methods.
        /// </summary>
        private void deviceSelect()
        {

            // Creates the SNMP wrapper and fresh result lists before any vendor routine runs,
            // because every routine reads through snmp and writes into these lists.
            snmp = new SNMP();

            //agent
            snmp.Timeout = 10 * 1000;   // Timeout after 10 sec

            // Create new lists for the return values.
            successList = new List<string>();
            errorList = new List<string>();
            // Fill return List.
            returnList = new List<List<string>>();
            returnList.Add(successList);
            returnList.Add(errorList);


            // The tests run in this order and are case-sensitive except the one for "utax". Order
            // matters: every name containing "SHARP" also contains "HP", so the Sharp test has to
            // come before the HP group.
            if (deviceName.Contains("SHARP"))
            {
                if (sharpSpecialMethod(tonerLevel))
                {
                    errorList.Add("Error: " + deviceName + " did not work with known printermethods");
                }
            }
            else if (deviceName.Contains("Brother"))
            {
                // A true result means the Brother routine and every fallback it tried failed.
                if (brotherSpecialParameterMethod(tonerLevel))
                {
                    errorList.Add("Error: " + deviceName + " did not work with known printermethods");
                }
            }
            else
            {
                log4.Debug("entered alt");
                log4.Debug("device Name:" + deviceName);
                // Type "OKI": OKI model but different oids
                if (deviceName.Contains("OKI") || sysname.Contains("OKI"))
                {
                    // "OKI" no percentvalues
                    // SpecialDescription 	 .1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.2 (banding,black,cyan,….)
                    // shipToCapacity 	.1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3 
                    // shipCapacity 	.1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.4
                    log4.Debug("entered OKI if");
                    // The OKI test runs before the HP group, so a name containing both "OKI" and
                    // "HP" is handled here.
                    if (getOKITonerStatus())
                    {
                        errorList.Add("Error: " + deviceName + " did not work with known printermethods");
                    }
                }
                else if (deviceName.Contains("HP") || deviceName.Contains("hp") || deviceName.Contains("KM") ||
                         deviceName.Contains("KONICA MINOLTA") || deviceName.Contains("Canon") || deviceName.Contains("Samsung") || deviceName.ToLower().Contains("utax"))
                {
                    // "KM" and "HP" are plain substring tests, so any name containing either pair
                    // of capitals joins this group.
                    log4.Debug("entered HP if");
                    // try hp-color-laser method
                    if (hpColorLaserMethod())
                    {
                        errorList.Add("Error: " + deviceName + " did not work with known printermethods");
                    }
                }
                else if (deviceName.Contains("Ricoh") || deviceName.Contains("NRG") || deviceName.Contains("RICOH"))
                {

                    // The next method for Ricoh
                    // Try first percent methods ..
                    if (ricohMethod()) {
                        // .. then the standard. When the standard works, end.
                        if (hpColorLaserMethod()) {
                            // Added only when both the Ricoh table and the generic Printer-MIB
                            // route failed.
                            errorList.Add("Error: " + deviceName + " did not work with known printermethods");
                        }
                    }
                }
                else
                {
                    // try hp-color-laser method
                    if (hpColorLaserMethod())
                    {
                        // Names that match no vendor use the generic Printer-MIB route, and when
                        // it fails this line is the only report for the device.
                        errorList.Add("Error: " + deviceName + " did not work with known printermethods");
                    }
                }

            }
        }
    }
}
