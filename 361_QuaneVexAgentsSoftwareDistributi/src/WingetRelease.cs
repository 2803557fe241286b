/*
 * Holds data about one winget release: its version, the MSIX bundle download address, dependency
 * names and their download address, and the release date. Each property reads and writes its
 * backing field without validation.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.SoftwareDistributionAgent {
    public class WingetRelease {
        #region Attributes

        /// <summary>
        /// Stays null until assigned, so comparisons need a null check.
        /// </summary>
        private Version? version;
        public Version? Version { get => version; set => version = value; }

        private string downloadURL_MSXIBundle = string.Empty;
        public string DownloadURL_MSXIBundle { get => downloadURL_MSXIBundle; set => downloadURL_MSXIBundle = value; }

        /// <summary>
        /// Starts empty; the setter swaps in the caller's list instance.
        /// </summary>
        private List<string> dependencies = new List<string>();
        public List<string> Dependencies { get => dependencies; set => dependencies = value; }

        private string downloadURL_Dependencies = string.Empty;
        public string DownloadURL_Dependencies { get => downloadURL_Dependencies; set => downloadURL_Dependencies = value; }

        /// <summary>
        /// DateTime.MinValue marks a date never assigned.
        /// </summary>
        private DateTime releaseDate = DateTime.MinValue;
        public DateTime ReleaseDate { get => releaseDate; set => releaseDate = value; }

        #endregion
    }
}
