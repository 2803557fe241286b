namespace QuaneVex.Paths {
    public static class ServicePaths {
        public static string getDataFolder() {
            return QuaneVex.Utilities.PathTools.getDataFolder();
        }

        public static string getLogPath(string fileName) {
            return System.IO.Path.Combine(QuaneVex.Utilities.PathTools.getLogPath(), fileName);
        }
    }
}
