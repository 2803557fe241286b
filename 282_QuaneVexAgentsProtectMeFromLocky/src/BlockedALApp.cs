/*
 * Holds the data for one blocked application record: path, SHA-256 hash as text, modification
 * time, size, friendly name, first username and event date. Each value sits behind a plain get/set
 * property with no checks, so any value, null included, is stored as given.
 */
using System;

namespace QuaneVex.Agents.ProtectMeFromLockyAgent
{
    public class BlockedALApp
    {
        #region --Properties--

        private string path = string.Empty;
        public string Path { get { return path; }
            set { path = value; }
        }

        /// <summary>
        /// Kept as a string here, unlike the byte-array hash in BlockedApp; the two records need
        /// conversion to compare hashes.
        /// </summary>
        private string sha256Hash = string.Empty;
        public string Sha256Hash { get { return sha256Hash; }
            set { sha256Hash = value; }
        }
        
        /// <summary>
        /// A raw long, not converted to a DateTime by this class.
        /// </summary>
        private long fileTimeModified;
        public long FileTimeModified { get { return fileTimeModified; }
            set { fileTimeModified = value; }
        }

        private long fileSize;
        public long FileSize { get { return fileSize; }
            set { fileSize = value; }
        }

        private string friendlyName = string.Empty;
        public string FriendlyName { get { return friendlyName; }
            set { friendlyName = value; }
        }

        private string firstUsername = string.Empty;
        public string FirstUsername { get { return firstUsername; }
            set { firstUsername = value; }
        }

        /// <summary>
        /// DateTime.MinValue marks a record whose event date was never set.
        /// </summary>
        private DateTime eventDate = DateTime.MinValue;
        public DateTime EventDate { get { return eventDate; }
            set { eventDate = value; }
        }
        #endregion
    }
}
