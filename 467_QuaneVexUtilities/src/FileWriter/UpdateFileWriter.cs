using System;
using System.IO;

namespace QuaneVex.Utilities.FileWriter {
    /// <summary>
    /// Writes data\service.update with the version to install; the recovery service reads and
    /// deletes it and runs the updater.
    /// </summary>
    public class UpdateFileWriter {
        public static readonly UpdateFileWriter Instance = new UpdateFileWriter();

        private UpdateFileWriter() { }

        public bool setVersion(int version) {
            try {
                Directory.CreateDirectory(PathTools.getDataFolder());
                File.WriteAllText(PathTools.getDataFolder("service.update"), version.ToString());
                return true;
            } catch (Exception) {
                return false;
            }
        }
    }
}
