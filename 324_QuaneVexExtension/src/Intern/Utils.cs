using System.IO;
using System.IO.Compression;

namespace QuaneVex.Extension.Intern
{
    /// <summary>
    /// Zip files: one file packed into an archive, and the check that an archive opens.
    /// </summary>
    internal static class Utils
    {
        public static void CreateZipFile(string file, string zipFile)
        {
            using (ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(file, Path.GetFileName(file));
            }
        }

        /// <summary>True when the file is a zip archive whose entries can all be read.</summary>
        public static bool VerifyZipFile(string zipFile)
        {
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        using (Stream s = entry.Open())
                        {
                            s.CopyTo(Stream.Null);
                        }
                    }
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Signature check of downloaded files, done by the client container (Authenticode).
    /// </summary>
    internal static class AuthenticodeTools
    {
        public static bool IsTrusted(string file)
        {
            var link = PatchManagementConfig.Instance.ContainerLink;
            return link != null && link.isSignedAndValidFile(file);
        }
    }
}
