namespace Solrovio.BSTOL
{
    public interface ITransferFile
    {
        /// <summary>
        /// The version of this transfer file.
        /// </summary>
        string TransferFileVersion { get; }
        /// <summary>
        /// Checks if the minimum required transfer file version is met
        /// </summary>
        /// <returns>True if it's at least the one the parameters are pointing to, false if not</returns>
        bool IsVersionAtLeast(int major, int minor);
        /// <summary>
        /// Keys returned here are the ones GetFile accepts.
        /// </summary>
        string[] GetFileNames();
        string GetFile(string key);
    }
}
