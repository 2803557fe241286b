/*
 * Reads stored SNMP discovery results from a local SQLite file and classifies free text by
 * keyword. getDiscoverResults loads each row of the discoveredResults table into a dictionary
 * keyed by IP. isPrinter and isSwitchOrRouter are independent of the database: each lower-cases
 * its input and tests it against a fixed keyword set.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

using QuaneVex.Utilities;
using QuaneVex.DataTypes;
using QuaneVex.Agent;

namespace QuaneVex.Agents.Helpers.SNMPDiscover
{
    public class SNMPDiscover
    {
        public static Dictionary<string, DiscoverInfo> getDiscoverResults()
        {
            Dictionary<string, DiscoverInfo> retVal = new Dictionary<string, DiscoverInfo>();


            SQLiteConnection sqliteConnection = null;
            try
            {
                string dbFile = System.IO.Path.Combine(PathTools.getDataFolder(), "SNMPDiscover.db");
                // A missing database file is not an error; the method then returns an empty
                // dictionary.
                if (System.IO.File.Exists(dbFile))
                {
                    string connectionString = "Data Source=" + dbFile + ";Version=3;New=False;Compress=True;";


                    sqliteConnection = new SQLiteConnection(connectionString);
                    sqliteConnection.Open();

                    SQLiteCommand sqliteCommand = sqliteConnection.CreateCommand();
                    sqliteCommand.CommandText = "Select * from discoveredResults";

                    SQLiteDataReader reader = sqliteCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        string ip = reader["ip"].ToString();
                        string data = reader["data"].ToString();
                        // snmpVers must parse as an integer. A row where it does not throws, the
                        // catch below swallows the error, and rows read before that row stay in
                        // the result.
                        int snmpVers = int.Parse(reader["snmpVers"].ToString());

                        DiscoverInfo discoverInfo = new DiscoverInfo();
                        discoverInfo.Data = data;
                        discoverInfo.SnmpVers = snmpVers;

                        // When an IP appears in several rows, the first row read is kept and later
                        // rows are ignored.
                        if (!retVal.ContainsKey(ip))
                        {
                            retVal.Add(ip, discoverInfo);
                        }
                    }
                    reader.Close();
                    reader = null;
                }
            }
            catch (Exception e)
            {
            }
            finally
            {
                // The connection is closed whether or not reading succeeded, and errors from Close
                // are discarded so the possibly partial dictionary is still returned.
                try
                {
                    if (sqliteConnection != null)
                    {
                        sqliteConnection.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return retVal;
        }

        public static bool isPrinter(string value)
        {
            // Lower-casing the input makes the match case-insensitive, since every keyword is
            // lower-case. The tests are substring checks, so a keyword also matches inside a
            // longer word.
            value = value.ToLower();
            if (value.Contains("ricoh") || value.Contains("printserver") || value.Contains("oki") || value.Contains("brother") || value.Contains("laserjet")
                || value.Contains("jetdirect") || value.Contains("konica minolta") || value.Contains("nrg") || value.Contains("lexmark") || value.Contains("muratec") || value.Contains("kyocera")
                || value.Contains("xerox") || value.Contains("utax") || value.Contains("canon") || value.Contains("hp ethernet") || value.Contains("develop") || value.Contains("ineo+") || value.Contains("epson")
                || value.Contains("sharp"))
            {
                return true;
            }
            return false;
        }

        public static bool isSwitchOrRouter(string value)
        {
            // Uses the same lower-cased substring test as isPrinter with a separate keyword set. A
            // text containing keywords from both sets is true for both methods.
            value = value.ToLower();

            if (value.Contains("switch") || value.Contains("router") || value.Contains("gigabit") || value.Contains("wireless") || value.Contains("cisco") || value.Contains("dlink") || value.Contains("d-link") ||
                value.Contains("bintec") || value.Contains("linksys") || value.Contains("netgear") || value.Contains("fortinet") || value.Contains("tp-link") || value.Contains("zyxel") || value.Contains("eurolan") || value.Contains("broadcom")
                 || value.Contains("realtek") || value.Contains("qlogic") || value.Contains("prosafe") || value.Contains("draytek"))
            {
                return true;
            }
            return false;
        }
    }
}
