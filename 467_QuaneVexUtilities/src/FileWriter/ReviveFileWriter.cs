using System;
using System.IO;
using QuaneVex.Interfaces.Utilities;

namespace QuaneVex.Utilities.FileWriter {
    /// <summary>
    /// Keeps the revive file that the recovery service (ERS) polls: data\service_&lt;type&gt;.revive
    /// holds the UTC ticks after which the service is restarted, an empty file means at once. Each
    /// running service moves that time ahead while it works. A last decision (the service stops
    /// itself until the revive time) is kept beside it and blocks a start until then; while it
    /// holds, later ordinary calls do not move the revive time.
    /// </summary>
    public class ReviveFileWriter : IReviveFileWriter {
        private const double SHORT_MINUTES = 5;
        private const double NORMAL_MINUTES = 15;
        private const double LONG_MINUTES = 60;
        private const double VERY_LONG_MINUTES = 24 * 60;

        public static ReviveFileWriter Instance { get; private set; }

        private readonly string reviveFile;
        private readonly string decisionFile;
        private readonly object fileLock = new object();

        private ReviveFileWriter(string type) {
            reviveFile = PathTools.getDataFolder("service_" + type + ".revive");
            decisionFile = PathTools.getDataFolder("service_" + type + ".decision");
        }

        public static void initialize(string type) {
            Instance = new ReviveFileWriter(type);
        }

        public void setNow(bool lastDecision) {
            write(lastDecision, DateTime.MinValue);
        }

        public void setCustom(bool lastDecision, double minutesInFuture) {
            write(lastDecision, DateTime.UtcNow.AddMinutes(minutesInFuture));
        }

        public void setShort(bool lastDecision) {
            setCustom(lastDecision, SHORT_MINUTES);
        }

        public void setNormal(bool lastDecision) {
            setCustom(lastDecision, NORMAL_MINUTES);
        }

        public void setLong(bool lastDecision) {
            setCustom(lastDecision, LONG_MINUTES);
        }

        public void setVeryLong(bool lastDecision) {
            setCustom(lastDecision, VERY_LONG_MINUTES);
        }

        /// <summary>
        /// The service goes down at shutdownDate (it does so itself) and is revived at reviveDate.
        /// </summary>
        public void setDate(bool lastDecision, DateTime shutdownDate, DateTime reviveDate) {
            write(lastDecision, reviveDate.ToUniversalTime());
        }

        public bool isStartupBlocked() {
            lock (fileLock) {
                return File.Exists(decisionFile) && long.TryParse(File.ReadAllText(decisionFile), out long until)
                    && until > DateTime.UtcNow.Ticks;
            }
        }

        private void write(bool lastDecision, DateTime reviveUtc) {
            lock (fileLock) {
                if (!lastDecision && isStartupBlocked()) {
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(reviveFile));
                string ticks = reviveUtc == DateTime.MinValue ? string.Empty : reviveUtc.Ticks.ToString();
                File.WriteAllText(reviveFile, ticks);
                if (lastDecision) {
                    File.WriteAllText(decisionFile, ticks);
                } else {
                    File.Delete(decisionFile);
                }
            }
        }
    }
}
