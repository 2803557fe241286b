using System.IO;


namespace QuaneVex.Utilities {
    public static class StreamTools {

        public static byte[] convertStreamToByteArray(Stream stream) {

            if(stream == null) {
                return null;
            } else {
                byte[] byteArray = new byte[stream.Length];
                stream.Read(byteArray, 0, byteArray.Length);
                return byteArray;
            }
        }
        

    }
}
