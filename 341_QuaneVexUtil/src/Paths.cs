/*
 * Builds the two folder paths QuaneVex uses: a per-user temp folder and a machine-wide data
 * folder. Neither method creates the folder it returns.
 */
namespace QuaneVex.Util;

public static class Paths
{
    public static string getTempPath()
    {
        // Per-user system temp folder plus "QuaneVex". The folder is not created here.
        string tempPath = Path.Combine(Path.GetTempPath(), "QuaneVex");
        
        if (string.IsNullOrEmpty(tempPath))
        {
            DirectoryInfo? dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            if (dir.Parent == null || dir.Parent.Parent == null || dir.Parent.Parent.Parent == null)
            {
                throw new NullReferenceException();
            }

            tempPath = Path.Combine(dir.Parent.Parent.Parent.FullName, "temp"); 
        }
        return tempPath;
    }
    
    public static string getQuaneVexDataPath()
    {
        // Resolves to the common application data folder shared by all users, unlike the per-user
        // temp path.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex");
    }
}
