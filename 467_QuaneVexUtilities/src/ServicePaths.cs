namespace QuaneVex.Paths {
    public static class ServicePaths {
        public static string getDataFolder() {
            return QuaneVex.Utilities.PathTools.getDataFolder();
        }
    }
}
