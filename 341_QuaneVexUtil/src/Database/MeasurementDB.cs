/*
 * Keeps sensor measurements in a local SQLite file, with one table per MeasurementGroup value. The
 * static constructor builds the single shared instance, and that constructor creates the folder,
 * the file and all tables before any other call can run. Each public method opens its own
 * connection, runs one statement and disposes the connection. Failures are logged and returned as
 * false, or as a list holding whatever was read, instead of being thrown. Rows carry two flags,
 * grouped and sent, written as the text 'True' or 'False'. The find, update and delete methods
 * select rows by these flags, by agent_id and by measurementDate.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using QuaneVex.Logger;
using QuaneVex.DataTypes.Measurements;
using System.Globalization;
using System.Data.Common;

namespace QuaneVex.Util.Database
{
    /// <summary>
    /// The Obsolete attribute makes the compiler warn at every use of this class. Because the
    /// constructor is private, callers reach the class only through Instance.
    /// </summary>
    [Obsolete("MeasurementDB will be removed soon!")]
    public class MeasurementDB
    {
        /// <summary>
        /// This is the only instance. It is assigned once by the static constructor and shared by
        /// all callers.
        /// </summary>
        public static readonly MeasurementDB Instance;

        /// <summary>
        /// The runtime runs this once, before Instance is first read, so the file and tables exist
        /// by the time any caller gets the object.
        /// </summary>
        static MeasurementDB()
        {
            Instance = new MeasurementDB();
        }

        // ReSharper disable once InconsistentNaming
        private string file = "Measurement.db";

        /// <summary>
        /// Field initializers run before the constructor body, so this folder is already set when
        /// the constructor combines it with the file name.
        /// </summary>
        private string databaseFolderPath = Paths.getQuaneVexDataPath();
        /// <summary>
        /// Every connection string in the class points at this full path, for example "&lt;data
        /// folder&gt;/Measurement.db".
        /// </summary>
        private string databaseFilePath;

        private MeasurementDB()
        {
            databaseFilePath = System.IO.Path.Combine(databaseFolderPath, file);
            SELogger.LogDebug(databaseFilePath);
            // This must run before any read or write, because every query assumes the group tables
            // exist.
            createDbFile();
        }

        /// <summary>
        /// Creates the folder, the file and one table per group. CREATE TABLE IF NOT EXISTS leaves
        /// existing tables and their rows untouched, so running this on every start is harmless.
        /// Any error is only logged, and the instance is still created.
        /// </summary>
        private void createDbFile()
        {
            if(!System.IO.Directory.Exists(databaseFolderPath))
            {
                // Directory.CreateDirectory also creates any missing parent folders.
                System.IO.Directory.CreateDirectory(databaseFolderPath);

            }
            // This flag is negated into the New setting of the connection string, so New
            // is True exactly when the file does not exist yet.
            bool fileExists = System.IO.File.Exists(databaseFilePath);
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection($@"Data Source={databaseFilePath};New={!fileExists};Compress=True"))
                {
                    connection.Open();
                    // One command object is reused: its CommandText is replaced for each group and
                    // then executed.
                    SQLiteCommand command = connection.CreateCommand();
                    // Enum.GetValues returns every defined MeasurementGroup value, so adding a
                    // member to the enum adds its table on the next start.
                    foreach(MeasurementGroup group in Enum.GetValues(typeof(MeasurementGroup)))
                    {
                        // The other methods compare grouped and sent with 'True' and 'False', and
                        // compare measurementDate with formatted strings. Rows must therefore be
                        // written in those text forms to be found again.
                        command.CommandText =
                            "CREATE TABLE IF NOT EXISTS " +
                                getTableName(group) +
                                " (" +
                                    "id INTEGER PRIMARY KEY AUTOINCREMENT," +
                                    "unit int NOT NULL," +
                                    "grouped bit NOT NULL," +
                                    "measurementName char(100) NOT NULL," +
                                    "measurementValue double NOT NULL, " +
                                    "measurementDate DATETIME NOT NULL, " +
                                    "errors int NOT NULL," +
                                    "errorValue double NOT NULL," +
                                    "maxPossibleValue double NOT NULL," +
                                    "groupValue DATETIME NOT NULL," +
                                    "agent_id char(40) NOT NULL," +
                                    "minMeasurementValue double NOT NULL," +
                                    "maxMeasurementValue double NOT NULL, " +
                                    "sent bit NOT NULL);";
                        command.ExecuteNonQuery();
                    }
                }
            }catch(Exception ex)
            {
                // The failure is not reported to the constructor, so later calls on a missing
                // table fail one by one and log their own errors.
                SELogger.LogError("Could not create "+file+" in "+databaseFilePath+": "+ex);
            }
        }

        /// <summary>
        /// Writes one row per entry in measurementValues.Values, using the entry key as the name.
        /// Each row starts ungrouped, and its minimum and maximum are both set to the reading
        /// itself. An empty Values map writes nothing and returns true.
        /// </summary>
        public bool saveMeasurementValues(string sensorId, int errors, DateTime measurementDate,
            MeasurementValues measurementValues, MeasurementGroup measurementGroup = MeasurementGroup.Minute)
        {
            foreach(KeyValuePair<string, MeasurementParameter> entry in measurementValues.Values)
            {
                // measurementGroup+1 is the enum member whose underlying value is one higher, so
                // the group value is computed for the next coarser group. The row itself is stored
                // in the table of measurementGroup.
                Measurement measurement = new Measurement(measurementValues.Unit, false, entry.Key, entry.Value.Value, 
                    measurementDate, errors, entry.Value.ErrorValue, measurementValues.MaxPossibleValue,
                    MeasurementTimings.calcGroupValue(measurementDate, measurementGroup+1), 
                    measurementGroup, sensorId, entry.Value.Value, entry.Value.Value);
                // The method stops at the first failed insert. Rows inserted earlier stay, because
                // each save uses its own connection and there is no shared transaction.
                if(!this.save(measurement))
                {
                    return false;
                }
            }
            return true;
        }

        // ReSharper disable once InconsistentNaming
        public bool save(Measurement measurement)
        {
            // The table is chosen from GroupedBy, so the same Measurement type is used for every
            // group table.
            string tableName = getTableName(measurement.GroupedBy);
            try
            {
                // Opens a fresh connection for this single insert. Only this call's INSERT runs on
                // it.
                using(SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    // Doubles use the "R" format with the invariant culture so the decimal point
                    // is always '.'; "R" keeps full precision, so 3.14159 is stored as 3.14159.
                    command.CommandText = $"INSERT INTO {tableName} (unit, grouped, measurementName, measurementValue, " +
                        $"measurementDate, errors, errorValue, maxPossibleValue, groupValue, agent_id, minMeasurementValue, " +
                        $"maxMeasurementValue, sent) VALUES({(int)measurement.Unit}, '{measurement.Grouped}', @measurementName, {measurement.MeasurementValue.ToString("R", CultureInfo.InvariantCulture)}, " +
                        $"'{measurement.MeasurementDate.ToString("yyyy-MM-ddTHH:mm:ss.fff")}', {measurement.Errors}, {measurement.ErrorValue.ToString("R", CultureInfo.InvariantCulture)}, {measurement.MaxPossibleValue.ToString("R", CultureInfo.InvariantCulture)}, " +
                        $"'{measurement.GroupValue.ToString("yyyy-MM-ddTHH:mm:ss.fff")}', @agentId, {measurement.MinMeasurementValue.ToString("R", CultureInfo.InvariantCulture)}, {measurement.MaxMeasurementValue.ToString("R", CultureInfo.InvariantCulture)}, '{measurement.Sent}');";
                    // Only the name and the agent id are bound as parameters. Numbers and dates
                    // are written into the SQL text, and bools become 'True' or 'False' through
                    // bool.ToString().
                    command.Parameters.AddWithValue("@measurementName", measurement.MeasurementName);
                    command.Parameters.AddWithValue("@agentId", measurement.AgentId);
                    command.ExecuteNonQuery();
                    // Returns true once the insert runs. Any exception from opening the connection
                    // or executing the statement is logged below and turned into false.
                    return true;
                }
            }catch(Exception ex)
            {
                SELogger.LogError($"Error while inserting sensor measurement to {tableName}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// The enum member name is appended, so MeasurementGroup.Minute maps to the table
        /// "measurementMinute".
        /// </summary>
        private string getTableName(MeasurementGroup measurementGroup)
        {
            return "measurement" + measurementGroup;
        }

        /// <summary>
        /// Reads columns by position, so every query passed in must list, in this order: agent_id,
        /// name, value, min, max, errorValue, maxPossibleValue, groupValue, unit, errors,
        /// measurementDate, and optionally id. Each result is marked ungrouped and given the group
        /// passed in. On an error, the rows read so far are returned.
        /// </summary>
        private List<Measurement> readMeasurements(string query, MeasurementGroup group)
        {
            List<Measurement> measurements = new List<Measurement>();
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    SQLiteDataReader reader = command.ExecuteReader();
                    while(reader.Read())
                    {
                        string agent_id = reader.GetString(0);
                        string measurementName = reader.GetString(1);
                        double measurementValue = reader.GetDouble(2);
                        double minMeasurementValue = reader.GetDouble(3);
                        double maxMeasurementValue = reader.GetDouble(4);
                        double errorValue = reader.GetDouble(5);
                        double maxPossibleValue = reader.GetDouble(6);
                        DateTime groupValue = reader.GetDateTime(7);
                        // Positional getters can be called in any order, so reading index 10
                        // before 8 and 9 is harmless.
                        DateTime measymentDate = reader.GetDateTime(10);
                        MeasurementUnit unit = (MeasurementUnit)reader.GetInt32(8);
                        int errors = reader.GetInt32(9);
                        // Id stays -1 when the query has no twelfth column, as in the aggregate
                        // query of findGroupedByGrouping.
                        long id = -1;
                        if(reader.FieldCount > 11)
                        {
                            id = reader.GetInt64(11);
                        }
                        Measurement measurement = new Measurement(unit, false, measurementName, measurementValue, measymentDate,
                            errors, errorValue, maxPossibleValue, groupValue, group, agent_id,
                            minMeasurementValue, maxMeasurementValue);
                        measurement.Id = id;
                        measurements.Add(measurement);
                    }
                }
            }catch(Exception ex)
            {
                SELogger.LogError($"Error occured while reading data from database: {ex}");
            }
            return measurements;
        }

        /// <summary>
        /// Returns one MeasurementMinMax per agent, holding the earliest and latest measurementDate
        /// among rows whose grouped flag matches. With no matching rows the list is empty.
        /// </summary>
        public List<MeasurementMinMax> findDatesByGrouping(MeasurementGroup group, bool grouped)
        {
            List<MeasurementMinMax> dates = new List<MeasurementMinMax>();
            // The bool is interpolated as 'True' or 'False', matching the way save writes the
            // flag.
            string query = $"SELECT agent_id, MIN(measurementDate) as minDate, MAX(measurementDate) as maxDate FROM {getTableName(group)} WHERE grouped = '{grouped}' GROUP BY agent_id;";
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    SQLiteDataReader reader = command.ExecuteReader();
                    while(reader.Read())
                    {
                        string agent_id = reader.GetString(0);
                        DateTime minDate = reader.GetDateTime(1);
                        DateTime maxDate = reader.GetDateTime(2);
                        MeasurementMinMax minMaxValue = new MeasurementMinMax(minDate, maxDate, agent_id);
                        dates.Add(minMaxValue);
                    }
                }
            }catch(Exception ex)
            {
                SELogger.LogError($"Error occured while trying to find dates by grouping: {ex}");
            }
            return dates;
        }

        /// <summary>
        /// Combines rows that share agent, groupValue and name. For example, values 10 and 20 with
        /// errors 1 and 2 give value 15 and errors 3. Minimums take the lowest min, and maximums
        /// take the highest max.
        /// </summary>
        public List<Measurement> findGroupedByGrouping(MeasurementGroup group, bool grouped)
        {
            List<Measurement> measurements = new List<Measurement>();
            // measurementDate is not aggregated, so SQLite takes it from one of the group's rows.
            // There is no id column, so every result has Id -1.
            string query = $"SELECT agent_id, measurementName, AVG(measurementValue), MIN(minMeasurementValue), MAX(maxMeasurementValue), AVG(errorValue), AVG(maxPossibleValue), groupValue, unit, SUM(errors), measurementDate FROM {getTableName(group)} WHERE grouped = '{grouped}' GROUP BY agent_id, groupValue, measurementName;";
            try
            {
                measurements = readMeasurements(query, group);
            }catch(Exception ex)
            {
                SELogger.LogError("Error while trying to find grouped by grouping: " + ex.Message);
            }
            return measurements;
        }

        /// <summary>
        /// Runs the unsent query once per listed group and concatenates the results in list order.
        /// An empty list returns an empty result.
        /// </summary>
        public List<Measurement> findUnsent(List<MeasurementGroup> groups)
        {
            List<Measurement> measurements = new List<Measurement>();
            // {0} is the table and {1} the sent flag, formatted as "False"; the id column lets
            // updateSent mark the rows read.
            string stdquery = "SELECT agent_id, measurementName, measurementValue, minMeasurementValue, maxMeasurementValue, errorValue, maxPossibleValue, groupValue, unit, errors, measurementDate, id FROM {0} WHERE sent = '{1}';";
            try
            {
                foreach(MeasurementGroup group in groups)
                {
                    // string.Format turns false into "False", which matches the stored flag text.
                    string query = string.Format(stdquery, getTableName(group), false);
                    measurements.AddRange(readMeasurements(query, group));
                }
            }catch(Exception ex)
            {
                SELogger.LogError("Error while trying to find unsent measurement values: " + ex.Message);
            }
            return measurements;
        }

        /// <summary>
        /// Marks an agent's ungrouped rows as grouped when measurementDate lies between sDate and
        /// eDate, both ends included. It returns true even if no row matched.
        /// </summary>
        public bool updateGrouped(string agentId, MeasurementGroup group, DateTime sDate, DateTime eDate)
        {
            // The dates are compared as text, so Formats.DATETIME must order the same way as the
            // "yyyy-MM-ddTHH:mm:ss.fff" strings that save writes.
            string query = $"UPDATE {getTableName(group)} SET grouped = 'True' WHERE grouped = 'False' AND agent_id = @agentId AND measurementDate BETWEEN '{sDate.ToString(Formats.DATETIME)}' AND '{eDate.ToString(Formats.DATETIME)}';";
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    command.Parameters.AddWithValue("@agentId", agentId);
                    command.ExecuteNonQuery();
                    return true;
                }
            }catch(Exception ex)
            {
                SELogger.LogError($"Error occured while trying to update grouped: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Deletes grouped rows dated strictly before dateTime. Ungrouped rows are kept whatever
        /// their date.
        /// </summary>
        public bool deleteGroupedBeforeDate(MeasurementGroup group, DateTime dateTime)
        {
            string query = $"DELETE FROM {getTableName(group)} WHERE grouped = 'True' AND measurementDate < '{dateTime.ToString(Formats.DATETIME)}';";
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    SQLiteDataReader reader = command.ExecuteReader();
                    return true;
                }
            }catch(Exception ex)
            {
                SELogger.LogError($"Error occured while trying to delete grouped before date: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Deletes only rows that are both grouped and sent, in every date range.
        /// </summary>
        public bool deleteGroupedAndSent(MeasurementGroup group)
        {
            string query = $"DELETE FROM " + getTableName(group) + " WHERE grouped = 'True' AND sent = 'True';";
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    SQLiteDataReader reader = command.ExecuteReader();
                    return true;
                }
            }catch(Exception ex)
            {
                SELogger.LogError($"Error occured while trying to delete grouped and sent: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Deletes every sent row of the group, whether or not it is grouped.
        /// </summary>
        public bool deleteSent(MeasurementGroup group)
        {
            string query = $"DELETE FROM " + getTableName(group) + " WHERE sent = 'True';";
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                    return true;
                }
            }catch(Exception ex)
            {
                SELogger.LogError($"Error occured while trying to delete sent: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Deletes sent rows dated strictly before dateTime, keeping unsent rows of any age.
        /// </summary>
        public bool deleteSentBeforeDate(MeasurementGroup group, DateTime dateTime)
        {
            string query = $"DELETE FROM {getTableName(group)} WHERE sent = 'True' AND measurementDate < '{dateTime.ToString(Formats.DATETIME)}';";
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                    return true;
                }
            } catch(Exception ex)
            {
                SELogger.LogError($"Error occured while trying to delete sent entries before date: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Empties the group's table but keeps the table itself.
        /// </summary>
        public bool deleteByGroup(MeasurementGroup group)
        {
            string query = $"DELETE FROM " + getTableName(group) + ";";
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                    return true;
                }
            }catch(Exception ex)
            {
                SELogger.LogError($"Error occured while trying to delete by group: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Deletes rows dated strictly before dateTime, ignoring both flags.
        /// </summary>
        public bool deleteBeforeDate(MeasurementGroup group, DateTime dateTime)
        {
            string query = $"DELETE FROM {getTableName(group)} WHERE measurementDate < '{dateTime.ToString(Formats.DATETIME)}';";
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                    return true;
                }
            }catch(Exception ex)
            {
                SELogger.LogError($"Error occured while trying to delete entries before date: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Stops at the first failed update, and updates already made stay. An empty list returns
        /// true.
        /// </summary>
        public bool updateSent(List<Measurement> measurements)
        {
            foreach(Measurement measurement in measurements)
            {
                if(!updateSent(measurement))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the measurement's current Sent value to the row with its Id. An Id of -1, as
        /// produced by aggregate reads, matches no row, yet the method still returns true.
        /// </summary>
        public bool updateSent(Measurement measurement)
        {
            string query = $"UPDATE {getTableName(measurement.GroupedBy)} SET sent = '{measurement.Sent}' WHERE id = '{measurement.Id}';";
            try
            {
                using(SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                    return true;
                }
            }catch(Exception ex)
            {
                SELogger.LogError("There was a Error sending a messurement update: " + ex.Message);
            }
            return false;
        }
    }
}
