using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuaneVex.Utilities {
    /// <summary>
    /// key=value configuration file in the config folder (the format the installer writes).
    /// A key that is not there reads as null; lines without '=' and lines starting with '#' are skipped.
    /// </summary>
    public class PropertyReader {
        private readonly string file;
        private static readonly object fileLock = new object();

        public PropertyReader(string fileName) : this(PathTools.getConfigPath(), fileName) { }

        public PropertyReader(string folder, string fileName) {
            file = Path.Combine(folder, fileName);
        }

        public string readProperty(string key) {
            return readAll().TryGetValue(key, out string value) ? value : null;
        }

        public Dictionary<string, object> readProperties() {
            return readAll().ToDictionary(e => e.Key, e => (object)e.Value);
        }

        /// <summary>
        /// Replaces the key's line or appends one; the other lines stay as they are.
        /// </summary>
        public void writeProperty(string key, string value) {
            lock (fileLock) {
                var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
                int index = lines.FindIndex(l => keyOf(l) == key);
                string line = key + "=" + value;
                if (index < 0) {
                    lines.Add(line);
                } else {
                    lines[index] = line;
                }
                File.WriteAllLines(file, lines);
            }
        }

        /// <summary>
        /// With overwrite false an existing key keeps its value and only a missing key is added
        /// (340 passes true when it saves proxy settings over the current ones).
        /// </summary>
        public void writeProperty(string key, string value, bool overwrite) {
            if (!overwrite && readProperty(key) != null) {
                return;
            }
            writeProperty(key, value);
        }

        /// <summary>
        /// Removes the key's lines; the other lines stay as they are. A missing file or key is no error.
        /// </summary>
        public void deleteProperty(string key) {
            lock (fileLock) {
                if (!File.Exists(file)) {
                    return;
                }
                var lines = File.ReadAllLines(file).Where(l => keyOf(l) != key).ToList();
                File.WriteAllLines(file, lines);
            }
        }

        private Dictionary<string, string> readAll() {
            var result = new Dictionary<string, string>();
            if (!File.Exists(file)) {
                return result;
            }
            lock (fileLock) {
                foreach (string line in File.ReadAllLines(file)) {
                    string key = keyOf(line);
                    if (key != null) {
                        result[key] = line.Substring(line.IndexOf('=') + 1).Trim();
                    }
                }
            }
            return result;
        }

        private static string keyOf(string line) {
            int index = line.IndexOf('=');
            if (index <= 0 || line.TrimStart().StartsWith("#")) {
                return null;
            }
            return line.Substring(0, index).Trim();
        }
    }
}
