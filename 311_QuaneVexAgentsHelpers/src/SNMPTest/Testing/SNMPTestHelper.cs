/*
 * Parses an XML SNMP walk dump into SharpSnmpLib Variables and answers lookups against that
 * in-memory data. loadSnmpWalk appends to walkData, the list every other public method reads. Walk
 * filters the list by OID prefix. GetTable and GetTableViaWalk arrange the filtered entries into
 * two-dimensional arrays; GetTableViaWalk places each entry by its trailing index sub-identifiers.
 * getSNMPValue and getSNMPValueRAW fetch one scalar, falling back to the ".0" instance.
 */
using Lextm.SharpSnmpLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace QuaneVex.Agents.Helpers.SNMPTest.Testing
{
    public class SNMPTestHelper
    {
        /// <summary>
        /// Filled by loadSnmpWalk in parse order and read by every lookup; the table builders
        /// depend on that order.
        /// </summary>
        List<Variable> walkData = new List<Variable>();

        public List<Variable> WalkData
        {
            get { return walkData; }
            set { walkData = value; }
        }

        #region constructor
        public SNMPTestHelper()
        {
        }
        #endregion

        /// <summary>
        /// Remembers the OID, name and type from the latest Instance element, and pairs them with
        /// each later element whose name contains "Value". Attributes are read by position (0 name,
        /// 1 OID, 2 type), so their order in the XML matters. Repeated calls append to walkData,
        /// but duplicate detection covers only one call.
        /// </summary>
        public void loadSnmpWalk(string walkContent)
        {
            // Used only to skip OIDs already seen in this call, so the first value for an OID
            // wins.
            Dictionary<string, MibElement> testMibElementsList = new Dictionary<string, MibElement>();
            string type = string.Empty;
            string oid = string.Empty;
            string mibName = string.Empty;
            string snmpValue = string.Empty;

            using (StringReader sr = new StringReader(walkContent))
            {
                using (XmlReader reader = XmlReader.Create(sr))
                {
                    while (reader.Read())
                    {
                        string currentReaderElement = reader.Name;
                        // Cleared on every node so that an entry is produced only on the iteration
                        // that read a Value element.
                        snmpValue = string.Empty;
                        if (currentReaderElement.Equals("Instance") && reader.HasAttributes)
                        {
                            oid = reader.GetAttribute(1);
                            mibName = reader.GetAttribute(0);
                            type = reader.GetAttribute(2);
                        }
                        else if (currentReaderElement.Contains("Value"))
                        {
                            snmpValue = reader.ReadElementContentAsString();
                            if (string.IsNullOrEmpty(snmpValue))
                            {
                                // An empty value becomes a single space so that the non-empty
                                // check below still records the OID.
                                snmpValue = " ";
                            }
                        }

                        // oid persists across nodes, so a Value element that comes before any
                        // Instance is ignored.
                        if (!string.IsNullOrEmpty(snmpValue) && !string.IsNullOrEmpty(oid) && !testMibElementsList.ContainsKey(oid))
                        {
                            MibElement temp = new MibElement();
                            oid = oid.Trim();
                            temp.OID = oid;
                            temp.Name = mibName;
                            temp.SnmpValue = snmpValue;
                            temp.Type = type;

                            testMibElementsList.Add(oid, temp);

                            Variable snmpVar = null;
                            // Type names must match exactly. Bits and any unlisted type become
                            // OctetString, and Unsigned32 is stored as Gauge32. Numeric parse
                            // failures are not caught and end the load.
                            switch (type)
                            {
                                case "OctetString":
                                    try
                                    {
                                        snmpVar = new Variable(new ObjectIdentifier(oid), new OctetString(snmpValue));
                                    }
                                    catch (Exception ex)
                                    {
                                        var message = ex.Message;
                                    }

                                    break;

                                case "Integer":
                                    // Enumerated text such as "up(1)" keeps only its number: the
                                    // substring from the first '(' is "(1)", and trimming the
                                    // parentheses leaves "1".
                                    if (snmpValue.Contains("("))
                                    {
                                        snmpValue = snmpValue.Substring(snmpValue.IndexOf('('));
                                        snmpValue = snmpValue.Trim(new[] { '(', ')' });
                                    }

                                    snmpVar = new Variable(new ObjectIdentifier(oid), new Integer32(int.Parse(snmpValue)));
                                    break;

                                case "TimeTicks":
                                    if (snmpValue.Contains("("))
                                    {
                                        snmpValue = snmpValue.Substring(snmpValue.IndexOf('('));
                                        snmpValue = snmpValue.Trim(new[] { '(', ')' });
                                    }

                                    TimeTicks tt = new TimeTicks(uint.Parse(snmpValue));
                                    snmpVar = new Variable(new ObjectIdentifier(oid), tt);

                                    break;

                                case "Gauge":
                                    if (snmpValue.Contains("("))
                                    {
                                        snmpValue = snmpValue.Substring(snmpValue.IndexOf('('));
                                        snmpValue = snmpValue.Trim(new[] { '(', ')' });
                                    }

                                    snmpVar = new Variable(new ObjectIdentifier(oid), new Gauge32(uint.Parse(snmpValue)));
                                    break;

                                case "Counter32":
                                    if (snmpValue.Contains("("))
                                    {
                                        snmpValue = snmpValue.Substring(snmpValue.IndexOf('('));
                                        snmpValue = snmpValue.Trim(new[] { '(', ')' });
                                    }

                                    snmpVar = new Variable(new ObjectIdentifier(oid), new Counter32(uint.Parse(snmpValue)));
                                    break;

                                case "Counter64":
                                    if (snmpValue.Contains("("))
                                    {
                                        snmpValue = snmpValue.Substring(snmpValue.IndexOf('('));
                                        snmpValue = snmpValue.Trim(new[] { '(', ')' });
                                    }

                                    snmpVar = new Variable(new ObjectIdentifier(oid), new Counter64(ulong.Parse(snmpValue)));
                                    break;

                                case "Bits":
                                    snmpVar = new Variable(new ObjectIdentifier(oid), new OctetString(snmpValue));
                                    break;

                                case "Unsigned32":
                                    if (snmpValue.Contains("("))
                                    {
                                        snmpValue = snmpValue.Substring(snmpValue.IndexOf('('));
                                        snmpValue = snmpValue.Trim(new[] { '(', ')' });
                                    }

                                    snmpVar = new Variable(new ObjectIdentifier(oid), new Gauge32(uint.Parse(snmpValue)));
                                    break;

                                default:
                                    snmpVar = new Variable(new ObjectIdentifier(oid), new OctetString(snmpValue));
                                    break;
                            }

                            walkData.Add(snmpVar);

                            snmpValue = string.Empty;
                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Scans all of walkData and appends to listTable, in list order, every entry strictly
        /// below baseOID; listTable is not cleared first. Returns how many entries lie under
        /// baseOID.1.1 or equal it, which GetTable uses as its column count.
        /// </summary>
        public int Walk(string baseOID, List<Variable> listTable)
        {
            ObjectIdentifier searchedOID = new ObjectIdentifier(baseOID);
            Variable searchItem = new Variable(searchedOID);

            string numericalSearchedOid = baseOID;
            if (baseOID.StartsWith("."))
            {
                numericalSearchedOid = baseOID.Substring(1);
            }

            string searchString = string.Format(CultureInfo.InvariantCulture, "{0}.", searchedOID);
            string tableRowStart = string.Format(CultureInfo.InvariantCulture, "{0}.1.1.", searchedOID);
            string expectedTableColumn = string.Format(CultureInfo.InvariantCulture, "{0}.1.1", searchedOID);
            int elementsInTable = 0;
            bool searchedOIDFound = false;
            foreach (Variable var in walkData)
            {
                if (var.Id.ToString().StartsWith(baseOID + ".", StringComparison.Ordinal) || var.Id.ToString().StartsWith(numericalSearchedOid + ".", StringComparison.Ordinal))
                {
                    searchedOIDFound = true;
                }

                if (var.Id.ToString().StartsWith(tableRowStart, StringComparison.Ordinal) || var.Id.ToString().Equals(expectedTableColumn, StringComparison.Ordinal))
                {
                    elementsInTable += 1;
                }

                if (var.Id.ToString().StartsWith(searchString, StringComparison.Ordinal))
                {
                    if (!searchedOIDFound)
                    {
                        break;
                    }

                    listTable.Add(var);
                }
            }
            return elementsInTable;
        }

        /// <summary>
        /// Builds a rows-by-columns array. An entry's last indexCount sub-identifiers are its row
        /// key, and the sub-identifier before them is its 1-based column. Columns above
        /// tableElements are dropped. Any exception is swallowed, and the array is returned as
        /// filled so far, without the final resize.
        /// </summary>
        public Variable[,] GetTableViaWalk(string tableOID, int indexCount, int tableElements)
        {
            Variable[,] result = new Variable[0, tableElements];
            List<Variable> testListTable = new List<Variable>();

            if (tableOID.StartsWith("."))
            {
                tableOID = tableOID.Substring(1);
            }

            Walk(tableOID, testListTable);

            // The entry count is an upper bound on rows, since each row has at least one entry;
            // ResizeArray trims the surplus.
            result = new Variable[testListTable.Count, tableElements];

            try
            {
                if (testListTable.Count > 0)
                {
                    Dictionary<string, int> existingIndexes = getExistingIndexesFromWalk(testListTable, indexCount);

                    foreach (Variable entry in testListTable)
                    {
                        string index = getIndexFromOID(entry.Id, indexCount);
                        // Example: OID ...2.1.3.7 with indexCount 1 gives index "7" and position
                        // 3, stored in column 2 of row existingIndexes["7"].
                        int position = (int)(entry.Id.ToNumerical()[entry.Id.ToNumerical().Length - indexCount - 1]);

                        if (position <= tableElements)
                        {
                            result[existingIndexes[index], position - 1] = entry;
                        }
                    }

                    ResizeArray(ref result, tableElements, existingIndexes.Count);
                }
            }
            catch (Exception ex)
            {
                string.Empty.ToString();
            }

            return result;
        }

        /// <summary>
        /// Maps each distinct index to the list position where it first occurs. These positions
        /// work as row numbers when the walk runs column by column. Example: with rows a, b, c in
        /// two columns, they get 0, 1 and 2, and the second column's repeats are skipped.
        /// </summary>
        private Dictionary<string, int> getExistingIndexesFromWalk(IList<Variable> walkData, int indexCount)
        {
            Dictionary<string, int> existingIndexes = new Dictionary<string, int>();
            string lastIndex = string.Empty;
            int positionInArray = 0;

            foreach (Variable entry in walkData)
            {
                // lastIndex is set only here, so later entries are compared with the first index;
                // ContainsKey is what prevents duplicate keys.
                if (lastIndex == string.Empty)
                {
                    lastIndex = getIndexFromOID(entry.Id, indexCount);
                    existingIndexes.Add(lastIndex, positionInArray);
                }
                else
                {
                    string currentIndex = getIndexFromOID(entry.Id, indexCount);
                    if (lastIndex != currentIndex)
                    {
                        if (!existingIndexes.ContainsKey(currentIndex))
                        {
                            existingIndexes.Add(currentIndex, positionInArray);
                        }
                    }
                }
                positionInArray++;
            }
            return existingIndexes;
        }

        /// <summary>
        /// Joins the last indexCount sub-identifiers with dots, e.g. 1.3.6.1.4.2.5 with 2 gives
        /// "2.5"; an indexCount of 0 gives an empty string.
        /// </summary>
        private string getIndexFromOID(ObjectIdentifier oid, int indexCount)
        {
            string index = string.Empty;
            uint[] col = oid.ToNumerical();
            for (int i = col.Length - indexCount; i < col.Length; i++)
            {
                index += col[i].ToString();
                index += ".";
            }
            if (index.EndsWith("."))
            {
                index = index.Substring(0, index.Length - 1);
            }
            return (index);
        }

        /// <summary>
        /// Array.Copy treats a two-dimensional array as one row-major sequence, so row i starts at
        /// i times the row width. Copying each of the first rows rows keeps every entry's position
        /// while cutting the row count.
        /// </summary>
        private void ResizeArray(ref Variable[,] original, int cols, int rows)
        {
            var newArray = new Variable[rows, cols];

            int i = 1;
            i = 0;
            for (; i < rows; i++)
            {
                Array.Copy(original, i * original.GetLength(1), newArray, i * cols, cols);
            }

            original = newArray;
        }

        /// <summary>
        /// Fills the first dimension fastest, in Walk order. Example: 6 entries and a count of 3
        /// give 2; entries 0 to 2 go to [0..2, 0] and entries 3 to 5 to [0..2, 1]. Integer division
        /// drops any leftover entries. The result is empty when nothing lies under tableOID.1.1.
        /// </summary>
        public Variable[,] GetTable(string tableOID)
        {
            List<Variable> testListTable = new List<Variable>();
            int columns = Walk(tableOID, testListTable);

            if (columns == 0)
            {
                return new Variable[0, 0];
            }

            int rows = testListTable.Count / columns;
            int index = 0;

            Variable[,] _tabletest = new Variable[columns, rows];

            for (int j = 0; j < rows; j++)
            {
                for (int i = 0; i < columns; i++)
                {
                    _tabletest[i, j] = testListTable[index];
                    index++;
                }
            }

            return _tabletest;
        }

        /// <summary>
        /// Tries the exact OID first. If Single finds none or several, the exception is swallowed
        /// and the ".0" instance is tried, and that call throws when it also has no unique match.
        /// For example, "1.3.6.1.2.1.1.5" resolves to the stored "...1.5.0".
        /// </summary>
        public string getSNMPValue(string oid)
        {
            Variable snmpValue = null;
            if (oid.StartsWith("."))
            {
                oid = oid.Substring(1);
            }

            try
            {
                snmpValue = walkData.Single(s => s.Id.ToString() == oid);
            }
            catch (Exception ex)
            { string.Empty.ToString(); }

            if (snmpValue == null)
            {
                snmpValue = walkData.Single(s => s.Id.ToString() == oid + ".0");
            }

            return snmpValue.Data.ToString();
        }

        /// <summary>
        /// Same lookup as getSNMPValue, but returns the typed data instead of its text.
        /// </summary>
        public ISnmpData getSNMPValueRAW(string oid)
        {
            if (oid.StartsWith("."))
            {
                oid = oid.Substring(1);
            }

            Variable snmpValue = null;

            try
            {
                snmpValue = walkData.Single(s => s.Id.ToString() == oid);
            }
            catch (Exception ex)
            { string.Empty.ToString(); }

            if (snmpValue == null)
            {
                snmpValue = walkData.Single(s => s.Id.ToString() == oid + ".0");
            }

            return snmpValue.Data as ISnmpData;
        }

        /// <summary>
        /// Returns a new list of the entries below oid and discards Walk's first-column count.
        /// </summary>
        public List<Variable> getSNMPWalkData(string oid)
        {
            List<Variable> result = new List<Variable>();

            Walk(oid, result);

            return result;
        }
    }

    /// <summary>
    /// Raw strings parsed for one instance, kept only in loadSnmpWalk's duplicate-check dictionary.
    /// </summary>
    internal class MibElement
    {
        string oid = string.Empty;
        string name = string.Empty;
        string type = string.Empty;
        string snmpValue = string.Empty;

        public string OID
        {
            get { return oid; }
            set { oid = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        public string SnmpValue
        {
            get { return snmpValue; }
            set { snmpValue = value; }
        }

        public MibElement()
        {
        }
    }
}
