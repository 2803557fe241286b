/*
 * Assembly and path helpers for the logger. GetInitialAssembly walks the current stack to find the
 * outermost calling assembly. The logger uses it to resolve the {ASSEMBLY} and {VERSION}
 * placeholders, and GetInitialAssemblyDirectoryPath takes the folder of that assembly's file.
 */
using System.Diagnostics;
using System.Reflection;

namespace QuaneVex.Logger
{
    internal static class SELoggerHelper
    {
        internal static void AssertIsRelativePath(string path)
        {
            if (Path.IsPathRooted(path))
            {
                throw new SELoggerException("The path to the settings file has to be relative. Use CreateLoggerFromFullSettingsFilePath if you want to use a full path.");
            }
        }

        internal static Assembly GetAssembly(StackFrame stackFrame)
        {
            return stackFrame.GetMethod().ReflectedType.Assembly ?? throw new SELoggerException("could not access assembly");
        }

        internal static Assembly GetInitialAssembly()
        {
            // Distinct keeps each assembly at its first, innermost appearance, so Last returns the
            // assembly whose innermost frame lies deepest. Frames from Logger, App and then Logger
            // again give Logger, App, and App is returned.
            return new StackTrace()
                .GetFrames()
                .Select(frame => GetAssembly(frame))
                .Distinct()
                .Last();
        }

        internal static string GetInitialAssemblyDirectoryPath()
        {
            return GetParentDirectory(GetInitialAssembly().Location);
        }

        internal static string GetParentDirectory(string path)
        {
            // Every failure is wrapped in SELoggerException naming the path. This includes a root
            // path with no parent, where GetParent returns null.
            try
            {
                return Directory.GetParent(path).FullName ?? throw new SELoggerException("Could not get parent dir. Searched for parent directory of " + path);
            }
            catch (Exception ex)
            {
                throw new SELoggerException("Could not get parent dir. Searched for parent directory of " + path, ex);
            }
        }
    }
}
