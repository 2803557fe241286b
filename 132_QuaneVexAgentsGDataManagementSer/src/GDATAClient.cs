/*
 * Plain data holder for one managed client, pairing two engine strings with their dates alongside
 * last access, last successful update, an OS type and a free-text comment, with nothing beyond get
 * and set.
 */
using System;

namespace QuaneVex.Agents.GDataManagementServerAgent
{
    class GDATAClient
    {
        /// <summary>
        /// Name, EngineA and EngineB start as null until assigned, unlike Comment.
        /// </summary>
        private string name;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private string engineA;

        public string EngineA
        {
            get { return engineA; }
            set { engineA = value; }
        }

        private string engineB;

        public string EngineB
        {
            get { return engineB; }
            set { engineB = value; }
        }

        /// <summary>
        /// The DateTime fields start at DateTime.MinValue until assigned, so an unset date compares
        /// as earlier than any real one.
        /// </summary>
        private DateTime lastAccess;

        public DateTime LastAccess
        {
            get { return lastAccess; }
            set { lastAccess = value; }
        }

        private DateTime engineADate;

        public DateTime EngineADate
        {
            get { return engineADate; }
            set { engineADate = value; }
        }

        private DateTime engineBDate;

        public DateTime EngineBDate
        {
            get { return engineBDate; }
            set { engineBDate = value; }
        }

        private DateTime lastSuccessfullUpdate;

        public DateTime LastSuccessfullUpdate
        {
            get { return lastSuccessfullUpdate; }
            set { lastSuccessfullUpdate = value; }
        }

        /// <summary>
        /// Starts at -1, marking an OS type that no caller has assigned yet.
        /// </summary>
        private int osType = -1;

        public int OsType
        {
            get { return osType; }
            set { osType = value; }
        }

        /// <summary>
        /// Defaults to String.Empty, so reading Comment before it is set gives empty text rather
        /// than null.
        /// </summary>
        private string comment = String.Empty;

        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }
    }

}
