// The rollback side of ZipProcess: RollbackFunctions calls ExtractZipFastContact(overwrite) and
// UnifyLogic calls extractZip(overwrite, rollbackDir, date).
// - ExtractZipFastContact: a Fast Contact rollback zip holds the files of the Fast Contact folder,
//   which RollbackFunctions has already set as the output path; it is extracted like any other.
// - extractZip(overwrite, rollbackDir, date): applies a hotfix and keeps a rollback: every file the
//   zip replaces is first copied, with its relative path, into rollbackDir; the files written are
//   returned (path, name, file version, SHA-256) for the rollback list.
using ErrorReportV2.Classes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ErrorReportV2.Logic
{
    internal partial class ZipProcess
    {
        public void ExtractZipFastContact(bool overwrite = false)
        {
            extractZip(overwrite);
        }

        public List<HotfixFile> extractZip(bool overwrite, string rollbackDir, string date)
        {
            var files = new List<HotfixFile>();
            using (ZipArchive archive = ZipFile.OpenRead(inputPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.Combine(outputPath, entry.FullName);
                    checkInsideOutput(entry);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (entry.Name == "")
                    {
                        continue;
                    }
                    if (File.Exists(target))
                    {
                        if (!overwrite)
                        {
                            continue;
                        }
                        string backup = Path.Combine(rollbackDir, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        File.Copy(target, backup, true);
                    }
                    entry.ExtractToFile(target, true);
                    files.Add(describe(target));
                }
            }
            log.Debug("Extracted " + inputPath + " to " + outputPath + " with rollback in " + rollbackDir + " (" + date + ")");
            return files;
        }

        private static HotfixFile describe(string path)
        {
            Version version = null;
            string fileVersion = FileVersionInfo.GetVersionInfo(path).FileVersion;
            Version.TryParse(fileVersion ?? "", out version);
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return new HotfixFile
                {
                    path = path,
                    name = Path.GetFileName(path),
                    version = version,
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "")
                };
            }
        }
    }
}
