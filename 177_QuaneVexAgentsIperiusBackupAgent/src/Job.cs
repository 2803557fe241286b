/*
 * Turns one pipe-separated line of the job status log into a Job with an id, status, name, end
 * time, file count and size. A line without exactly eight fields keeps the defaults: empty Id,
 * Unknown status, name NaN and DateTime.MinValue. A well-formed line with a bad date or count
 * makes the constructor throw.
 */
using QuaneVex.Agents.Helpers.Sensor;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.IperiusBackupAgent
{
    public class Job
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(IperiusBackupAgent));

        public string Id { get; } = string.Empty;

        public Status JobStatus { get; } = Status.Unknown;

        public string Name { get; } = "NaN";

        public DateTime EndTime { get; } = DateTime.MinValue;

        public int NoOfFiles { get; }

        public string Size { get; } = string.Empty;

        public List<string> Warnings { get; } = new List<string>();

        private List<string> errors = new List<string>();

        public List<string> Errors
        {
            get { return errors; }
        }


        public Job(string line)
        {

            string[] tokens = line.Split('|');

            if (tokens.Length != 8)
            {
                log4.Debug("Invalid line: " + line);
                return;
            }
            

            //parse id and status
            string[] JobIDandStatus = tokens[0].Split('=');

            // The first field must read id=code. Otherwise Id stays empty and the status Unknown,
            // though the name and the rest are still parsed.
            if (JobIDandStatus.Length == 2)
            {
                this.Id = JobIDandStatus[0].Trim();
                this.JobStatus = parseStatus(JobIDandStatus[1].Trim());
            }
            
            
            this.Name = tokens[1].Trim();
            

            // Fields at indexes 2 to 4 are not read. DateTime.Parse uses the current culture.
            this.EndTime = DateTime.Parse(tokens[5].Trim());
            this.NoOfFiles = int.Parse(tokens[6].Trim());
            this.Size = tokens[7].Trim();
        }

        private Status parseStatus(string statusRAW)
        {
            Status status = Status.Unknown;

            // Only the two-letter codes OK, WA and ER are known, matched case-sensitively.
            // Anything else becomes Unknown.
            switch (statusRAW)
            {
                case "OK":
                    status = Status.OK;
                    break;
                case "WA":
                    status = Status.Warning;
                    break;
                case "ER":
                    status = Status.Error;
                    break;
                default:
                    log4.Debug("Found unknown status: " + statusRAW);
                    status = Status.Unknown;
                    break;
            }

            return status;
        }

    }
}
