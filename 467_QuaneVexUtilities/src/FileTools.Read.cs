using System.Collections.Generic;
using System.IO;

namespace QuaneVex.Utilities {
    /// <summary>
    /// Reading files that another program may still hold open for writing (logs of iperf3, backup
    /// jobs, the client's inventory): read access shared with writers, encoding as File.ReadAllText detects it.
    /// </summary>
    public static partial class FileTools {
        public static string ReadAllText(string path) {
            using (StreamReader reader = openShared(path)) {
                return reader.ReadToEnd();
            }
        }

        public static string[] ReadAllLines(string path) {
            var lines = new List<string>();
            using (StreamReader reader = openShared(path)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    lines.Add(line);
                }
            }
            return lines.ToArray();
        }

        private static StreamReader openShared(string path) {
            return new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), true);
        }
    }
}
