/*
 * Holds the same kind of blocked application record as BlockedALApp, but keeps both an MD5 and a
 * SHA-256 hash as byte arrays. String fields start empty, while both hash fields start null until
 * assigned.
 */
using System;

namespace QuaneVex.Agents.ProtectMeFromLockyAgent
{
    public class BlockedApp
    {
        #region --Properties--
        private string path = string.Empty;
        public string Path { get { return path; }
            set { path = value; }
        }

        /// <summary>
        /// Null until set, so callers must check before reading bytes. The setter stores the
        /// caller's array reference, so later changes to that array show up here.
        /// </summary>
        private byte[] md5Hash;
        public byte[] Md5Hash { get { return md5Hash; }
            set { md5Hash = value; }
        }

        /// <summary>
        /// Same null default and shared-reference behaviour as Md5Hash.
        /// </summary>
        private byte[] sha256Hash;
        public byte[] Sha256Hash { get { return sha256Hash; }
            set { sha256Hash = value; }
        }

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
        /// DateTime.MinValue means the event date was never assigned.
        /// </summary>
        private DateTime eventDate = DateTime.MinValue;
        public DateTime EventDate { get { return eventDate; }
            set { eventDate = value; }
        }
        #endregion
    }
}
