namespace QuaneVex.Utilities {
    public static class Base64 {
        public static string Encode(byte[] data) {
            return System.Convert.ToBase64String(data);
        }
    }
}
