using System;
using System.Diagnostics;
using System.IO;
using log4net;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Update
{
    /// <summary>
    /// One entry of the update manifest. UpdateRequired is decided once, in the constructor,
    /// against the files on disk at that moment.
    /// </summary>
    public class UpdateableItem
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(UpdateableItem));

        /// <summary>
        /// The path relative in the service directory in which to extract this file
        /// </summary>
        public string Path { get; private set; }
        /// <summary>
        /// Hash of the file in its updated state.
        /// </summary>
        public string Hash { get; private set; }
        /// <summary>
        /// Required version of the file. Empty when hash is to be used instead.
        /// </summary>
        public string Version { get; private set; }
        /// <summary>
        /// Relative url for this file on the relevant Customer and Version specific Filedepot.
        /// </summary>
        public string DownloadUrl { get; private set; }
        /// <summary>
        /// Whether the item should only be updated if it already exists locally.
        /// </summary>
        public bool UpdateOnly { get; private set; }
        /// <summary>
        /// Just the file name of the file to update.
        /// </summary>
        public string FileName { get; private set; }
        /// <summary>
        /// Combination of Path and FileName.
        /// </summary>
        public string FullPath { get { return System.IO.Path.Combine(Path, FileName); } }

        /// <summary>
        /// MD5 of the relative path serves as a flat file name for the copy instruction, so items
        /// with the same FileName in different folders get separate instruction files.
        /// </summary>
        public string EncodedFullPath { get { return MD5Hash.MD5(FullPath); } }

        /// <summary>
        /// Determine whether the file is to be upgraded or whether this entry can be ignored because the item
        /// exists locally and is up to date or the item does not exist locally and updateOnly is true
        /// in which case it must also be skipped.
        /// </summary>
        public bool UpdateRequired { get; set; }

        /// <summary>
        /// Initialize this instance from an entry of the update manifest (update.json).
        /// Determine whether this item is to be updated or ignored. The Version field
        /// is used if given, otherwise the Hash field.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="name"></param>
        /// <param name="url"></param>
        /// <param name="version"></param>
        /// <param name="hash"></param>
        /// <param name="updateOnly"></param>
        public UpdateableItem(string path, string name, string url, string version = "", string hash = "", bool updateOnly = false)
        {
            // Manifest paths use '/', which is converted to the local separator before it is
            // combined with the service directory.
            Path = path.Replace('/', System.IO.Path.DirectorySeparatorChar);
            Hash = hash;
            Version = version;
            UpdateOnly = updateOnly;
            FileName = name;
            DownloadUrl = url;

            checkForUpdateRequired();
        }

        /// <summary>
        /// Compares the relevant source and destination items, using
        /// version if given, with fallback to hash for file identification.
        /// </summary>
        private void checkForUpdateRequired()
        {
            // Starts as false, so every early return and every exception leaves the item skipped.
            UpdateRequired = false;

            try
            {
                var servicePath = PathTools.getServicePath();
                var existingFilePath = System.IO.Path.Combine(servicePath, FullPath);
                // Manifest paths are combined with the service directory, so a path that climbs
                // out with ".." is rejected here and the item stays not required.
                if (!isInsideFolder(servicePath, existingFilePath))
                {
                    log.ErrorFormat("File {0} lies outside the service directory, skipping update", existingFilePath);
                    return;
                }
                if (File.Exists(existingFilePath))
                {
                    log.DebugFormat("File {0} does exist, checking if update is needed", existingFilePath);
                    // A non-empty Version always takes precedence, and the hash is consulted only
                    // when no version is given.
                    if (String.IsNullOrEmpty(Version))
                    {
                        // Check via hash
                        var existingFileHash = FileTools.getHash(existingFilePath);
                        log.DebugFormat("  existing file hash: {0}", existingFileHash);
                        log.DebugFormat("  expected file hash: {0}", Hash);
                        // The string comparison is case-sensitive, so the manifest hash must be
                        // written in exactly the format FileTools.getHash returns.
                        if (Hash != existingFileHash)
                        {
                            // Hash is different => files differ => update needed
                            UpdateRequired = true;
                            log.DebugFormat("  NO MATCH => updated needed");
                        }
                        else
                        {
                            // Hash is identical => no update needed
                            log.DebugFormat("  MATCH => skipping update");
                        }
                    }
                    else
                    {
                        // Check via version
                        var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(existingFilePath);
                        log.DebugFormat("  existing file version: {0}", versionInfo.FileVersion);
                        log.DebugFormat("  expected file version: {0}", Version);
                        if (Version != versionInfo.FileVersion)
                        {
                            // version is different => update required
                            UpdateRequired = true;
                            log.DebugFormat("  NO MATCH => updated needed");
                        }
                        else
                        {
                            // version is identical => no update needed
                            log.DebugFormat("  MATCH => skipping update");
                        }
                    }
                }
                else
                {
                    log.DebugFormat("File {0} does not exist", existingFilePath);
                    // File does not exist => skip if updateOnly is true
                    if (!UpdateOnly)
                    {
                        UpdateRequired = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Something went wrong while checking => skip as there is no indication of an expected breakage
                UpdateRequired = false;
                log.Error("Could not determine the update status for the file " + FileName, e);
            }
        }

        /// <summary>
        /// GetFullPath collapses ".." segments before the comparison. The trailing separator keeps
        /// "C:\svc" from matching "C:\svc2\x". The comparison ignores case, and an empty base
        /// resolves to the current directory.
        /// </summary>
        private static bool isInsideFolder(string baseFolder, string candidate)
        {
            var fullBase = System.IO.Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!fullBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += System.IO.Path.DirectorySeparatorChar;
            }
            var fullCandidate = System.IO.Path.GetFullPath(candidate);
            return fullCandidate.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
