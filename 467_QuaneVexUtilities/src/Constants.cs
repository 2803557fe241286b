/*
 * Holds fixed service and executable names and turns hour, minute and second counts into
 * milliseconds. Each Get...Period method takes a private period counted in minutes and multiplies
 * it by 60 and by 1000, so callers always get millisecond intervals. GetDataFolder only forwards
 * to PathTools.
 */
namespace QuaneVex.Utilities {
    public static class Constants {

        /// <summary>
        /// The unit factors are private, so callers reach them only through the conversion methods
        /// below.
        /// </summary>
        private static readonly long MSEC_TO_SEC = 1000;
        private static readonly long SEC_TO_MIN = 60;
        private static readonly long MIN_TO_H = 60;
        /// <summary>
        /// The period values are minutes; the getters below apply SEC_TO_MIN and MSEC_TO_SEC to
        /// them.
        /// </summary>
        private static readonly long SEND_MEASUREMENT_PERIOD = 1;
        private static readonly long SEND_HEARTBEAT_PERIOD = 2;
        private static readonly long SEND_HEARTBEAT_STAT_PERIOD = 1;
        /// <summary>
        /// One day counted in minutes: 1 * 24 * 60 = 1440.
        /// </summary>
        private static readonly long ONLINE_PROPERTIES_PERIOD = 1 * 24 * 60;

        public static readonly string SERVICE_NAME_CAC = "CCService";
        public static readonly string SERVICE_NAME_MAC = "MACService";
        public static readonly string SERVICE_NAME_ERMERGENCY = "SE3Recovery";
        public static readonly string EXECUTABLE_UPDATER_NAME = "QuaneVexUpdater.exe";

        public static long GetMsecBySec(long sec) {
            // The multiplication runs unchecked by default, so very large inputs wrap around
            // without an exception.
            return (sec * Constants.MSEC_TO_SEC);
        }

        public static long GetMSecByMin(long min) {
            return (min * Constants.MSEC_TO_SEC * Constants.SEC_TO_MIN);
        }

        public static long GetMSecByH(long h) {
            // Example: 2 h gives 2 * 1000 * 60 * 60 = 7,200,000 ms.
            return (h * Constants.MSEC_TO_SEC * Constants.SEC_TO_MIN * Constants.MIN_TO_H);
        }

        public static long GetSendMeasurementPeriod() {
            return (Constants.SEND_MEASUREMENT_PERIOD * Constants.SEC_TO_MIN * Constants.MSEC_TO_SEC);
        }

        public static long GetSendHeartbeatPeriod() {
            // With SEND_HEARTBEAT_PERIOD = 2 this returns 2 * 60 * 1000 = 120,000 ms.
            return (Constants.SEND_HEARTBEAT_PERIOD * Constants.SEC_TO_MIN * Constants.MSEC_TO_SEC);
        }

        public static long GetSendHeartbeatStatPeriod() {
            return (Constants.SEND_HEARTBEAT_STAT_PERIOD * Constants.SEC_TO_MIN * Constants.MSEC_TO_SEC);
        }

        public static long GetOnlinePropertiesPeriod() {
            // 1440 * 60 * 1000 = 86,400,000 ms, which is one day.
            return (Constants.ONLINE_PROPERTIES_PERIOD * Constants.SEC_TO_MIN * Constants.MSEC_TO_SEC);
        }

        [System.Obsolete("Use getDateFolder in PathTools")]
        public static string GetDataFolder() {
            return PathTools.getDataFolder();
        }

    }
}
