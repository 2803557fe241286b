/*
 * Compresses a folder into a zip archive or unpacks an archive into a folder, using two paths
 * fixed at construction. In createZip, inputPath is the source directory and outputPath is the
 * archive; in extractZip, inputPath is the archive and outputPath is the target directory. Every
 * failure is logged at debug level and rethrown to the caller. The overwrite flags decide whether
 * existing files are replaced or cause an error.
 */
using log4net;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace ErrorReportV2.Logic
{
    internal partial class ZipProcess
    {
        private const int compressionRate = 5;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private string inputPath;
        private readonly string outputPath;

        public string OutputPath
        {
            get
            {
                return outputPath;
            }
        }

        public ZipProcess(string outputPath, string inputPath)

        {
            this.outputPath = outputPath;
            this.inputPath = inputPath;
            log.Debug("Creating zip process instance with out: '" + outputPath + "', in: '" + inputPath + "'");
        }

        /// <summary>
        /// With overwrite false, an existing archive throws IOException before anything is
        /// compressed; with true, it is deleted first, because CreateFromDirectory throws when its
        /// destination already exists.
        /// </summary>
        public void createZip(bool overwrite = false)

        {
            if (File.Exists(outputPath))
            {
                if (overwrite)
                {
                    log.Debug("File " + outputPath + " already exists. Trying to delete. ");
                    File.Delete(outputPath);
                    log.Debug("Delete success");
                }
                else
                {
                    log.Debug("File " + outputPath + " already exists. No overwrite active, please set overwrite=true");
                    throw new IOException("File " + outputPath + " exists already!");
                }
            }
            try
            {
                
                ZipFile.CreateFromDirectory(inputPath, outputPath);
                log.Debug("Compressing " + inputPath + " to " + outputPath + " successful");                
            }
            catch (NotSupportedException nse)
            {
                //Seems this usecase is not covered by .net 4.0, too. So implement own fallback
                string fallbackPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\QuaneVexErrorReportFallback.zip";

                // The fallback is a fixed file name on the current user's desktop; if that file
                // already exists, this attempt throws, and it is not deleted even when overwrite
                // is true.
                try
                {
                    log.Debug("Could not use " + outputPath + " as compress destination. Using fallback: " + fallbackPath, nse);
                    ZipFile.CreateFromDirectory(inputPath, fallbackPath);
                    log.Debug("Compressing " + inputPath + " to " + fallbackPath + " successful");
                }
                catch (Exception e)
                {
                    log.Debug("Compressing " + inputPath + " to " + fallbackPath + " NOT successful", e);
                    throw e;
                }
                

            }
            catch (Exception e)
            {
                log.Debug("Compressing " + inputPath + " to " + outputPath + " NOT successful", e);
                throw e;
            }
        }

        /// <summary>
        /// Without overwrite, ExtractToDirectory throws as soon as a target file exists. With
        /// overwrite, each entry is written individually and replaces any existing file.
        /// </summary>
        public void extractZip(bool overwrite = false)
        {
            try
            {
                if (!overwrite)
                {
                    ZipFile.ExtractToDirectory(inputPath, outputPath);
                    log.Debug("Extracting " + inputPath + " to " + outputPath + " successful");
                }
                else
                {
                    //Overwrite the existing files.
                    using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string completeFileName = Path.GetFullPath(Path.Combine(outputPath, entry.FullName));
                            // An entry that resolves outside the output folder stops the
                            // extraction; entries already written before it stay on disk.
                            checkInsideOutput(entry);
                            string directory = Path.GetDirectoryName(completeFileName);

                            // Nested entries such as logs/a.txt need their parent folder created
                            // before ExtractToFile can write them.
                            if (!Directory.Exists(directory))
                            {
                                Directory.CreateDirectory(directory);
                            }

                            // Folder entries like "logs/" have an empty Name and only need the
                            // directory created above.
                            if (entry.Name != "")
                            {
                                entry.ExtractToFile(completeFileName, true);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("Extracting " + inputPath + " to " + outputPath + " NOT successful", e);
                throw e;
            }
        }

        // Throws if the entry's path, resolved against the output folder, lies outside that folder.
        private void checkInsideOutput(ZipArchiveEntry entry)
        {
            string fullName = Path.GetFullPath(Path.Combine(outputPath, entry.FullName));
            string outputRoot = Path.GetFullPath(outputPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullName.StartsWith(outputRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Entry " + entry.FullName + " is outside of the target directory");
            }
        }
    }
}
