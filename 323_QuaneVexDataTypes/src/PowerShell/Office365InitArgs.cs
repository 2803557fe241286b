namespace QuaneVex.DataTypes.PowerShell
{
    /// <summary>
    /// PSInitArgs of an Office 365 shell; PowerShellManager passes -useOffice365Germany to the deamon script.
    /// </summary>
    public class Office365InitArgs : PSInitArgs
    {
        /// <summary>
        /// 1 to connect to Office 365 Germany, 0 for the global service.
        /// </summary>
        public int UseOffice365Germany { get; set; }
    }
}
