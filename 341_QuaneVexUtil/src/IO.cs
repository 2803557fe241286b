namespace QuaneVex.Util;

using System.IO;

/// <summary>
/// Directory copy helpers. The overloads normalise their arguments to DirectoryInfo before copying.
/// </summary>
public static class IO
{
    public static void CopyDir(string sourceDir, string destinationDir, bool recursive = true, bool overwriteFiles = true)
    {
        var dir = new DirectoryInfo(sourceDir);
        CopyDir(dir, destinationDir, recursive, overwriteFiles);
    }

    public static void CopyDir(DirectoryInfo sourceDir, string destinationDir, bool recursive = true, bool overwriteFiles = true)
    {
        // CreateDirectory does nothing if the folder already exists.
        var destDir = Directory.CreateDirectory(destinationDir);
        CopyDir(sourceDir, destDir, recursive, overwriteFiles);
    }
    public static void CopyDir(DirectoryInfo sourceDir, DirectoryInfo destinationDir, bool recursive = true, bool overwriteFiles = true)
    {
        // Check if the source directory exists
        if (!sourceDir.Exists)
            throw new DirectoryNotFoundException($"No source directory at {sourceDir.FullName}");

        // Create the destination directory if it does not exist yet
        if (!destinationDir.Exists) {
            destinationDir.Create();
        }

        // Get the files in the source directory and copy to the destination directory
        foreach (FileInfo file in sourceDir.GetFiles())
        {
            string targetFilePath = Path.Combine(destinationDir.FullName, file.Name);
            // When overwriteFiles is false, an existing target makes CopyTo throw and stops the
            // copy partway through.
            file.CopyTo(targetFilePath, overwriteFiles);
        }

        // If recursive and copying subdirectories, recursively call this method
        if (recursive)
        {
            DirectoryInfo[] subDirs = sourceDir.GetDirectories();
            foreach (DirectoryInfo subDir in subDirs)
            {
                string newDestinationDir = Path.Combine(destinationDir.FullName, subDir.Name);
                // Subfolders are always copied recursively, and each level creates its own
                // destination folder.
                CopyDir(subDir, newDestinationDir, true, overwriteFiles);
            }
        }
    }

    /// <summary>
    /// Returns to the caller at once. The caller cannot await completion, and exceptions from the
    /// copy do not reach it.
    /// </summary>
    public static async void CopyDirAsync(string sourceDir, string destinationDir, bool recursive = true, bool overwriteFiles = true)
    {
        Task copyTask = new Task(() => {
            CopyDir(sourceDir, destinationDir, recursive, overwriteFiles);
        });
        copyTask.Start();

        try
        {
            await copyTask;
        }
        catch (Exception)
        {
            // Exceptions from the copy do not reach the caller.
        }
    }

    public static async void CopyDirAsync(DirectoryInfo sourceDir, string destinationDir, bool recursive = true, bool overwriteFiles = true)
    {
        Task copyTask = new Task(() => {
            CopyDir(sourceDir, destinationDir, recursive, overwriteFiles);
        });
        copyTask.Start();

        try
        {
            await copyTask;
        }
        catch (Exception)
        {
            // Exceptions from the copy do not reach the caller.
        }
    }
    
    public static async void CopyDirAsync(DirectoryInfo sourceDir, DirectoryInfo destinationDir, bool recursive = true, bool overwriteFiles = true)
    {
        Task copyTask = new Task(() => {
            CopyDir(sourceDir, destinationDir, recursive, overwriteFiles);
        });
        copyTask.Start();

        try
        {
            await copyTask;
        }
        catch (Exception)
        {
            // Exceptions from the copy do not reach the caller.
        }
    }
}
