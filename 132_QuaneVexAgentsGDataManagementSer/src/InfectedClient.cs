/*
 * Plain data holder for one detection record on a client: client name and date, file, virus and
 * archive names, user name, plus the sender, state and error of the report, with nothing beyond
 * get and set.
 */
using System;

namespace QuaneVex.Agents.GDataManagementServerAgent
{
    public class InfectedClient
    {
        /// <summary>
        /// Name is the only string here that starts as null.
        /// </summary>
        private string name;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private DateTime date;

        public DateTime Date
        {
            get { return date; }
            set { date = value; }
        }

        /// <summary>
        /// The other string fields start as String.Empty, so they can be read without a null check
        /// until someone sets them to null.
        /// </summary>
        private string fileName = String.Empty;

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        private string virusName = String.Empty;

        public string VirusName
        {
            get { return virusName; }
            set { virusName = value; }
        }

        /// <summary>
        /// Starts at ReportSender.Unknown; State and Error instead start at their enums' default
        /// value, and Date at DateTime.MinValue.
        /// </summary>
        private ReportSender sender = ReportSender.Unknown;

        public ReportSender Sender
        {
            get { return sender; }
            set { sender = value; }
        }

        private ReportState state;

        public ReportState State
        {
            get { return state; }
            set { state = value; }
        }

        private ReportError error;

        public ReportError Error
        {
            get { return error; }
            set { error = value; }
        }

        private string archiveName = String.Empty;

        public string ArchiveName
        {
            get { return archiveName; }
            set { archiveName = value; }
        }

        private string username = String.Empty;

        public string Username
        {
            get { return username; }
            set { username = value; }
        }
    }
}
