namespace QuaneVex.DataTypes.RPC
{
    /// <summary>
    /// One update file sent to a client in chunks: where it goes (path below the root), its size
    /// and the number of the chunk last sent.
    /// </summary>
    public class UpdateFileInfo
    {
        public string path;
        public string name;
        public int byteCount;
        public int chunksize;
        public int package;

        public UpdateFileInfo(string name) : this(string.Empty, name) { }

        public UpdateFileInfo(string path, string name) : this(path, name, 0) { }

        public UpdateFileInfo(string path, string name, int byteCount)
        {
            this.path = path;
            this.name = name;
            this.byteCount = byteCount;
        }
    }
}
