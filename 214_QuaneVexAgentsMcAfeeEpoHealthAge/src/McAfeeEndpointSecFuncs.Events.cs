using System;
using System.Data.SQLite;
using System.IO;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.McAfeeEpoHealthAgent
{
    public partial class McAfeeEndpointSecFuncs
    {
        /// <summary>
        /// Reads the detections Endpoint Security records in DADEvents.db under its ProgramData folder
        /// (table Events, one row per detection, with the ePO threat event fields). A detection the product
        /// did not handle is an error, a handled one a warning. No database means nothing was detected.
        /// </summary>
        private Result getVirusDetailsFromDB(string programData, Result result)
        {
            oldMessage.AppendLine("Threat Overview");
            oldMessage.AppendLine("-----------------------");
            string dbPath = Path.Combine(programData, virusEventDB);
            int found = 0;
            if (File.Exists(dbPath))
            {
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;Read Only=True;"))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT ThreatName, TargetUserName, ThreatSeverity, ThreatHandled, DetectedUTC FROM Events ORDER BY DetectedUTC DESC", conn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            VirusData virus = new VirusData();
                            virus.VirusName = reader["ThreatName"].ToString();
                            virus.UserName = reader["TargetUserName"].ToString();
                            virus.Timestamp = reader["DetectedUTC"].ToString();
                            string handled = reader["ThreatHandled"].ToString();
                            virus.VirusHandled = handled == "1" || handled.Equals("true", StringComparison.OrdinalIgnoreCase);
                            int severity;
                            virus.Severity = int.TryParse(reader["ThreatSeverity"].ToString(), out severity) && Enum.IsDefined(typeof(ThreatSeverity), severity)
                                ? (ThreatSeverity)severity : ThreatSeverity.unknown;

                            ResultValue virusVal = new ResultValue(virus.VirusHandled ? ResultState.Warning : ResultState.Error);
                            virusVal.addValue("name", virus.VirusName);
                            virusVal.addValue("user", virus.UserName);
                            virusVal.addValue("severity", virus.Severity.ToString());
                            virusVal.addValue("handled", virus.VirusHandled);
                            virusVal.addValue("date", virus.Timestamp);
                            result.addValue("virusFindings", virusVal);
                            found++;

                            if (virus.VirusHandled)
                            {
                                oldMessage.AppendLine("--Warning: " + virus.VirusName + " (" + virus.Severity + ") found at " + virus.Timestamp + " for " + virus.UserName + ", handled");
                            }
                            else
                            {
                                oldMessage.AppendLine("--Error: " + virus.VirusName + " (" + virus.Severity + ") found at " + virus.Timestamp + " for " + virus.UserName + ", not handled");
                                result.State = ResultState.Error;
                            }
                        }
                    }
                }
            }

            if (found == 0)
            {
                oldMessage.AppendLine("--OK: No threats found");
            }
            oldMessage.AppendLine();
            return result;
        }
    }
}
