using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuaneVex.Utilities {
    public static class FileTools {
        /// <summary>
        /// SHA-256 of the file's bytes as lower-case hex.
        /// </summary>
        public static string getHash(string path) {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path)) {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Reads the whole text like File.ReadAllText, also while another process still has the file open for writing.
        /// </summary>
        public static string ReadAllText(string path) {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true)) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes the text as UTF-8, with a byte order mark when withBom is set; creates the folder.
        /// </summary>
        public static void WriteAlltext(string path, string content, bool withBom) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, content, new UTF8Encoding(withBom));
        }

        /// <summary>
        /// Writes a script's bytes; with withBom a UTF-8 byte order mark is put in front unless there is one.
        /// </summary>
        public static void WritePowerShellScript(string path, byte[] script, bool withBom) {
            byte[] bom = Encoding.UTF8.GetPreamble();
            bool hasBom = script.Length >= bom.Length && script[0] == bom[0] && script[1] == bom[1] && script[2] == bom[2];
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var stream = File.Create(path)) {
                if (withBom && !hasBom) {
                    stream.Write(bom, 0, bom.Length);
                }
                stream.Write(script, 0, script.Length);
            }
        }

        /// <summary>
        /// Reads the lines like File.ReadAllLines, also while another process still has the file open for writing.
        /// </summary>
        public static string[] ReadAllLines(string path) {
            return ReadAllLines(path, Encoding.UTF8);
        }

        /// <summary>
        /// ReadAllLines in the given encoding (a byte order mark in the file still wins).
        /// </summary>
        public static string[] ReadAllLines(string path, Encoding encoding) {
            var lines = new System.Collections.Generic.List<string>();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, encoding, true)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    lines.Add(line);
                }
            }
            return lines.ToArray();
        }
    }
}
