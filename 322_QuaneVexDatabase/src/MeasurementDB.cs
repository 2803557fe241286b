/*
 * Keeps measurements in a local SQLite file with one table per MeasurementGroup value, named
 * "measurement" followed by the enum name. A single instance, built by the static constructor,
 * creates every table and then shares one connection that connect opens lazily and keeps open;
 * close disposes only commands. Rows carry two flags stored as 'True'/'False' text: grouped, set
 * by updateGrouped after rows are rolled up, and sent, set by updateSent. The delete methods prune
 * tables by these flags and by date. Reads turn rows into Measurement objects through
 * readerToMeasurement, which relies on a fixed column order in each SELECT.
 */
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;

namespace QuaneVex.Database
{
    /// <summary>
    /// Class to save data locally
    /// </summary>
    public class MeasurementDB
    {
        //don't need a beforefield init flag for that. the reference to the instance is fixed. 
        public static readonly MeasurementDB Instance;
        static MeasurementDB()
        {
            // Runs once before the type is first used, so the folder and all tables are set up
            // before any public method can be called through Instance.
            Instance = new MeasurementDB();
        }
        private readonly ILog log4 = LogManager.GetLogger(typeof(MeasurementDB));
        private string file = "Measurement.db";
        private string databaseFolderPath = DatabaseSettings.Folder;
        /// <summary>
        /// The one shared connection: opened on the first connect call, reused by every method
        /// afterwards, and kept open for the life of the instance.
        /// </summary>
        private SQLiteConnection sqlite_conn;

        private string databaseFilePath;

        private MeasurementDB()
        {
            this.databaseFilePath = Path.Combine(this.databaseFolderPath, this.file);
            log4.Debug(databaseFilePath);
            createDbFile();
        }

        private void createDbFile()
        {
            if (!Directory.Exists(this.databaseFolderPath))
            {
                Directory.CreateDirectory(this.databaseFolderPath);
            }

            // Only the first connect call uses this flag, because later calls return the
            // connection that is already open.
            string create = File.Exists(this.databaseFilePath) ? "False" : "True";
            SQLiteConnection sqlite_conn = null;
            SQLiteCommand sqlite_cmd = null;

            try
            {
                sqlite_conn = connect(create);
                sqlite_cmd = sqlite_conn.CreateCommand();

                // One table per enum name, so a newly added MeasurementGroup value gets its table
                // the next time the instance is constructed.
                foreach (string name in Enum.GetNames(typeof(MeasurementGroup)))
                {
                    // The grouped and sent columns receive the text 'True' or 'False' from the
                    // string.Format calls below, and the dates receive DateTools strings, so every
                    // query must compare against those same text forms.
                    sqlite_cmd.CommandText = "CREATE TABLE IF NOT EXISTS measurement" + name + " (" +
                 "id INTEGER PRIMARY KEY AUTOINCREMENT," +
                 "unit int NOT NULL," +
                 "grouped bit NOT NULL," +
                 "measurementName char(100) NOT NULL," +
                 "measurementValue double NOT NULL," +
                 " measurementDate DATETIME NOT NULL," +
                 " errors int NOT NULL," +
                 "errorValue double NOT NULL," +
                 "maxPossibleValue double NOT NULL," +
                 "groupValue DATETIME NOT NULL," +
                 "agent_id char(40) NOT NULL," +
                 "minMeasurementValue double NOT NULL," +
                 "maxMeasurementValue double NOT NULL," +
                 " sent bit NOT NULL);";
                    sqlite_cmd.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                log4.Error("createDBFile", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }
        }

        private SQLiteConnection connect(string create)
        {
            // The lock makes the null check and the open one step, so concurrent first calls open
            // only one connection.
            lock (this)
            {
                if (sqlite_conn == null)
                {
                    SQLiteConnection conn = new SQLiteConnection("Data Source=" + this.databaseFilePath + ";Version=3;New=" + create + ";Compress=True;");
                    conn.Open();
                    sqlite_conn = conn;
                }

                return sqlite_conn;
            }
            
        }

        private SQLiteConnection connect()
        {
            return connect("False");
        }

        /// <summary>
        /// Disposes the command only; the connection argument is ignored, so the shared connection
        /// stays open for the next call.
        /// </summary>
        private void close(SQLiteConnection sqlite_conn, SQLiteCommand sqlite_cmd)
        {
            if (sqlite_cmd != null)
            {
                sqlite_cmd.Dispose();
                sqlite_cmd = null;
            }
        }

        /// <summary>
        /// Maps a row whose first eleven columns are, in order: agent_id, name, value, min, max,
        /// errorValue, maxPossibleValue, groupValue, unit, errors and measurementDate. A twelfth
        /// column, if present, is read as the row id. Both SELECTs that call this method list their
        /// columns in that order. Any read or cast error is logged and null is returned.
        /// </summary>
        private Measurement readerToMeasurement(SQLiteDataReader r, MeasurementGroup group)
        {
            Measurement result = null;
            try
            {
                string agentId = r.GetString(0);
                string title = r.GetString(1);
                double value = r.GetDouble(2);
                double min = r.GetDouble(3);
                double max = r.GetDouble(4);
                double errorValue = r.GetDouble(5);
                double maxPossibleValue = r.GetDouble(6);
                DateTime groupDate = r.GetDateTime(7);
                DateTime measurementDate = r.GetDateTime(10);

                int unit = r.GetInt32(8);
                int errors = r.GetInt32(9);
                long id = -1;

                // findUnsent selects 12 columns, so its rows get their real id.
                // findGroupedByGrouping selects 11, so its aggregated rows keep Id -1.
                if (r.FieldCount > 11)
                {
                    id = r.GetInt64(11);
                }

                result = new Measurement((MeasurementUnit)unit, false, title, value, measurementDate, errors, errorValue, maxPossibleValue, groupDate, group, agentId, min, max);
                result.Id = id;
            }
            catch (Exception ex)
            {
                log4.Error("readerToMeasurement", ex);
            }

            return result;
        }

        /// <summary>
        /// Stops at the first failure and returns false, while measurements updated before it keep
        /// their new flag. An empty list returns true.
        /// </summary>
        public bool updateSent(List<Measurement> measurements)
        {
            foreach (Measurement m in measurements)
            {
                if (!updateSent(m))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes measurement.Sent as 'True' or 'False' into the row with measurement.Id, in the
        /// table of its GroupedBy group. Example: a row read by findUnsent with Id 7 and Sent set
        /// to true runs SET sent = 'True' WHERE id = '7'. An Id of -1 matches no row, yet the
        /// method still returns true.
        /// </summary>
        public bool updateSent(Measurement measurement)
        {
            string sql = "UPDATE {0} SET sent = '{1}' WHERE id = '{2}';";
            sql = string.Format(sql, getTableName(measurement.GroupedBy), measurement.Sent, measurement.Id);

            SQLiteCommand sqlite_cmd = null;
            SQLiteConnection sqlite_conn = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = sql;
                sqlite_cmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                log4.Error("updateSent", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return false;
        }

        /// <summary>
        /// Writes one row per entry of measurementValue.Values, named by the entry key, with min
        /// and max both set to that single value so that later MIN/MAX rollups start from it.
        /// groupValue comes from ChartTools.calcGroupValue with the enum value after
        /// measurementGroup, the same rule findGroupedByGrouping applies to rolled-up rows. Returns
        /// false at the first failed insert, and rows inserted before it stay written.
        /// </summary>
        public bool saveMeasurementValues(string agentId, int errors, DateTime measurementDate, MeasurementValues measurementValue, MeasurementGroup measurementGroup)
        {
            foreach (var m in measurementValue.Values)
            {
                Measurement mAct = new Measurement(
                    measurementValue.Unit,
                    false,
                    m.Key,
                    m.Value.Value,
                    measurementDate,
                    errors,
                    m.Value.ErrorValue,
                    measurementValue.MaxPossibleValue,
                    ChartTools.calcGroupValue(measurementDate, measurementGroup + 1),
                    measurementGroup,
                    agentId,
                    m.Value.Value,
                    m.Value.Value
                );

                if (!saveMeasurement(mAct))
                {
                    return false;
                }
            }

            return true;
        }

        public bool saveMeasurementValues(string agentId, int errors, DateTime measurementDate, MeasurementValues measurementValue)
        {
           // Without a group argument, rows go to the minute table.
           return saveMeasurementValues(agentId, errors, measurementDate, measurementValue, MeasurementGroup.minute);
        }

        /// <summary>
        /// Inserts m into the table for m.GroupedBy. The name and agent id are bound as parameters,
        /// while every other value is formatted into the SQL text, with dates passing through
        /// DateTools.getAsString. Returns false and logs on any exception.
        /// </summary>
        public bool saveMeasurement(Measurement m)
        {
            SQLiteConnection sqlite_conn = null;
            SQLiteCommand sqlite_cmd = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();
                // Numbers are written with InvariantCulture "R" so a comma decimal separator
                // cannot break the SQL. "R" keeps the full precision of the value, so 1.2345 is
                // stored as 1.2345. Booleans become 'True'/'False'.
                string sql = "INSERT INTO {0} (unit, grouped, measurementName, measurementValue, measurementDate, errors, errorValue, maxPossibleValue, groupValue, agent_id, minMeasurementValue, maxMeasurementValue, sent) " +
                    "VALUES({1}, '{2}', @measurementName, {3}, '{4}', {5}, {6}, {7}, '{8}', @agentId, {9}, {10}, '{11}');";
                sql = string.Format(sql, 
                    getTableName(m.GroupedBy),
                    (int)m.Unit,
                    m.Grouped,
                    m.MeasurementValue.ToString("R", CultureInfo.InvariantCulture),
                    DateTools.getAsString(m.MeasurementDate),
                    m.Errors,
                    m.ErrorValue.ToString("R", CultureInfo.InvariantCulture),
                    m.MaxPossibleValue.ToString("R", CultureInfo.InvariantCulture),
                    DateTools.getAsString(m.GroupValue),
                    m.MinMeasurementValue.ToString("R", CultureInfo.InvariantCulture),
                    m.MaxMeasurementValue.ToString("R", CultureInfo.InvariantCulture),
                    m.Sent
                    );
                sqlite_cmd.CommandText = sql;
                sqlite_cmd.Parameters.AddWithValue("@measurementName", m.MeasurementName ?? string.Empty);
                sqlite_cmd.Parameters.AddWithValue("@agentId", m.AgentId ?? string.Empty);
                sqlite_cmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                log4.Error("saveMeasurement", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return false;
        }

        /// <summary>
        /// For each agent that has rows whose grouped flag equals the argument, returns the
        /// earliest and latest measurementDate. After an error, the entries read so far are
        /// returned.
        /// </summary>
        public List<MeasurementMinMax> findDatesByGrouping(MeasurementGroup group, bool grouped)
        {
            List<MeasurementMinMax> minMax = new List<MeasurementMinMax>();
            string sql = "SELECT agent_id, MIN(measurementDate) as minDate, MAX(measurementDate) as maxDate FROM {0} WHERE grouped = '{1}' GROUP BY agent_id;";
            sql = string.Format(sql, getTableName(group), grouped);

            SQLiteConnection sqlite_conn = null;
            SQLiteCommand sqlite_cmd = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = sql;

                SQLiteDataReader r = sqlite_cmd.ExecuteReader();
                while (r.Read())
                {
                    // The reader columns are 0 agent_id, 1 minDate and 2 maxDate, which are passed
                    // in the order min, max, agent.
                    MeasurementMinMax t = new MeasurementMinMax(r.GetDateTime(1), r.GetDateTime(2), r.GetString(0));
                    minMax.Add(t);
                }
            }
            catch (Exception ex)
            {
                log4.Error("findDatesByGrouping", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return minMax;
        }

        /// <summary>
        /// Rolls up rows with the given grouped flag into one Measurement per agent, groupValue and
        /// name. The value, errorValue and maxPossibleValue are averaged, min takes the smallest
        /// minimum, max takes the largest maximum, and errors are summed. After an error, the list
        /// read so far is returned.
        /// </summary>
        public List<Measurement> findGroupedByGrouping(MeasurementGroup group, bool grouped)
        {
            List<Measurement> result = new List<Measurement>();
            // measurementDate is not aggregated, so SQLite takes it from one row of each group,
            // and the loop below overwrites it anyway.
            string sql = "SELECT agent_id, measurementName, AVG(measurementValue), MIN(minMeasurementValue), MAX(maxMeasurementValue), AVG(errorValue), AVG(maxPossibleValue), groupValue, unit, SUM(errors), measurementDate" +
                " FROM {0} WHERE grouped = '{1}' GROUP BY agent_id, groupValue, measurementName;";
            sql = string.Format(sql, getTableName(group), grouped);

            SQLiteCommand sqlite_cmd = null;
            SQLiteConnection sqlite_conn = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = sql;
                SQLiteDataReader r = sqlite_cmd.ExecuteReader();

                while (r.Read())
                {
                    Measurement m = readerToMeasurement(r, group);
                    // The bucket's groupValue becomes the date, and the bucket one enum level up
                    // is derived from it, in the same way saveMeasurementValues derives groupValue
                    // from a date.
                    m.MeasurementDate = m.GroupValue;
                    //GroupValue would be then filled with start date
                    m.GroupValue = ChartTools.calcGroupValue(m.GroupValue, group + 1);
                    result.Add(m);
                }
            }
            catch (Exception ex)
            {
                log4.Error("findGroupedByGrouping", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return result;
        }

        /// <summary>
        /// Reads at most 50 unsent rows from each requested table, once per table even where two
        /// group names share it. Callers must loop until the result is empty.
        /// </summary>
        public List<Measurement> findUnsent(List<MeasurementGroup> groups)
        {
            List<Measurement> result = new List<Measurement>();
            string SQL_SELECT = "SELECT agent_id, measurementName, measurementValue, minMeasurementValue, maxMeasurementValue, errorValue, maxPossibleValue, groupValue, unit, errors, measurementDate, id FROM {0} WHERE sent = '{1}' LIMIT 50;";

            SQLiteCommand sqlite_cmd = null;
            SQLiteConnection sqlite_conn = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();

                // One command is reused for each table, and each reader is closed before the
                // command runs again. Only rows with sent = 'False' are read, and the twelfth
                // column gives each Measurement the row Id that updateSent needs. An error in one
                // table ends the loop and returns the rows gathered from earlier tables.
                foreach (MeasurementGroup g in groups.Distinct())
                {
                    string sql = string.Format(SQL_SELECT, getTableName(g), false);
                    sqlite_cmd.CommandText = sql;
                    SQLiteDataReader r = sqlite_cmd.ExecuteReader();

                    while (r.Read())
                    {
                        result.Add(readerToMeasurement(r, g));
                    }

                    r.Close();
                }
            }
            catch (Exception ex)
            {
                log4.Error("findGroupedByGrouping", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return result;
        }

        /// <summary>
        /// Marks as grouped every still-ungrouped row of agentId whose measurementDate falls
        /// between sDate and eDate; BETWEEN includes both ends. The dates are compared as DateTools
        /// strings. Returns true even when no row matches.
        /// </summary>
        public bool updateGrouped(string agentId, MeasurementGroup group, DateTime sDate, DateTime eDate)
        {
            string sql = "UPDATE {0} SET grouped = 'True' WHERE grouped = 'False' AND agent_id = @agentId AND measurementDate BETWEEN '{1}' AND '{2}';";
            sql = string.Format(sql, getTableName(group), DateTools.getAsString(sDate), DateTools.getAsString(eDate));

            SQLiteCommand sqlite_cmd = null;
            SQLiteConnection sqlite_conn = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = sql;
                sqlite_cmd.Parameters.AddWithValue("@agentId", agentId ?? string.Empty);
                sqlite_cmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                log4.Error("updateGrouped", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return false;
        }

        /// <summary>
        /// Deletes only rows that are already grouped and strictly earlier than dateTime, so a row
        /// dated exactly at dateTime is kept.
        /// </summary>
        public bool deleteGroupedBeforeDate(MeasurementGroup group, DateTime dateTime)
        {
            string sql = "DELETE FROM {0} WHERE grouped = 'True' AND measurementDate < '{1}';";
            sql = string.Format(sql, getTableName(group), DateTools.getAsString(dateTime));

            SQLiteCommand sqlite_cmd = null;
            SQLiteConnection sqlite_conn = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = sql;
                sqlite_cmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                log4.Error("deleteGroupedBeforeDate", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return false;

        }

        /// <summary>
        /// Removes rows that are both grouped and sent, with no date limit.
        /// </summary>
        public bool deleteGroupedAndSent(MeasurementGroup group)
        {
            string sql = "DELETE FROM {0} WHERE grouped = 'True' AND sent = 'True';";
            sql = string.Format(sql, getTableName(group));

            SQLiteCommand sqlite_cmd = null;
            SQLiteConnection sqlite_conn = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = sql;
                sqlite_cmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                log4.Error("deleteGroupedAndSent", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return false;

        }

        /// <summary>
        /// Removes every sent row in the table, whether grouped or not.
        /// </summary>
        public bool deleteSent(MeasurementGroup group)
        {
            string sql = "DELETE FROM {0} WHERE sent = 'True';";
            sql = string.Format(sql, getTableName(group));

            SQLiteCommand sqlite_cmd = null;
            SQLiteConnection sqlite_conn = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = sql;
                sqlite_cmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                log4.Error("deleteGroupedAndSend", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return false;

        }


        /// <summary>
        /// Removes sent rows dated strictly before dateTime, whatever their grouped flag is.
        /// </summary>
        public bool deleteSentBeforeDate(MeasurementGroup group, DateTime dateTime)
        {
            string sql = "DELETE FROM {0} WHERE sent = 'True' AND measurementDate < '{1}';";
            sql = string.Format(sql, getTableName(group), DateTools.getAsString(dateTime));

            SQLiteCommand sqlite_cmd = null;
            SQLiteConnection sqlite_conn = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = sql;
                sqlite_cmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                log4.Error("deleteSentBeforeDate", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return false;

        }

        /// <summary>
        /// Empties the group's table while keeping the table itself, so later inserts still work.
        /// </summary>
        public bool deleteByGroup(MeasurementGroup group)
        {
            string sql = "DELETE FROM {0};";
            sql = string.Format(sql, getTableName(group));

            SQLiteCommand sqlite_cmd = null;
            SQLiteConnection sqlite_conn = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = sql;
                sqlite_cmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                log4.Error("deleteGroupedAndSend", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return false;

        }

        /// <summary>
        /// Removes every row dated strictly before dateTime, regardless of either flag.
        /// </summary>
        public bool deleteBeforeDate(MeasurementGroup group, DateTime dateTime)
        {
            string sql = "DELETE FROM {0} WHERE measurementDate < '{1}';";
            sql = string.Format(sql, getTableName(group), DateTools.getAsString(dateTime));

            SQLiteCommand sqlite_cmd = null;
            SQLiteConnection sqlite_conn = null;

            try
            {
                sqlite_conn = connect();
                sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = sql;
                sqlite_cmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                log4.Error("deleteBeforeDate", ex);
            }
            finally
            {
                close(sqlite_conn, sqlite_cmd);
            }

            return false;

        }

        /// <summary>
        /// Builds the same name that createDbFile uses for each enum name, so each defined group
        /// maps to a table created there.
        /// </summary>
        private string getTableName(MeasurementGroup g)
        {
            return "measurement" + g.ToString();
        }

    }
}
