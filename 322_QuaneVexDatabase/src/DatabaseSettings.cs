/*
 * Supplies the data folder, fetched from PathTools on every access, for database files.
 */
using QuaneVex.Utilities;

namespace QuaneVex.Database
{
    internal class DatabaseSettings
    {
        public static string Folder
        {
            get
            {
                return PathTools.getDataFolder();
            }
        }
    }
}
