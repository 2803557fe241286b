using System.IO;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Utilities.FileWriter {
    /// <summary>
    /// Remembers the master server last connected to (data\lastConnector.json), so the next start
    /// tries it before searching again.
    /// </summary>
    public class LastConnectorFileWriter {
        public static readonly LastConnectorFileWriter Instance = new LastConnectorFileWriter();
        private readonly string file = PathTools.getDataFolder("lastConnector.json");

        private LastConnectorFileWriter() { }

        public void set(JObject server) {
            Directory.CreateDirectory(PathTools.getDataFolder());
            File.WriteAllText(file, server.ToString());
        }

        /// <summary>
        /// Null when none is stored or the file can't be read.
        /// </summary>
        public JObject get() {
            try {
                return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
            } catch (Newtonsoft.Json.JsonException) {
                return null;
            }
        }
    }
}
