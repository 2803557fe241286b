using System;
using System.Collections.Generic;
using System.IO;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.DirectorySizeAgent
{
    /// <summary>
    /// Size of a directory against limits given as GenericUnit strings ("5|GB").
    /// </summary>
    public class DirectorySizeFuncs
    {
        /// <summary>
        /// Adds a "dirInfo" row (path, size in MB, file count) to the result. Larger than
        /// errorSize is Error, larger than warningSize Warning, smaller than minSize (when above 0)
        /// Error; a missing directory is Error. filePattern (default "*") chooses the files counted,
        /// excludeDirs (';'-separated names) skips subdirectories, maxAgeDays (when a number)
        /// counts only files changed in the last days. With listFiles "true" the files go into the
        /// row too.
        /// </summary>
        public Result getDirectorySizeInfo(string path, bool includeSubDirectories, string listFiles, string errorSize, string warningSize,
            string minSize, string filePattern, string excludeDirs, string maxAgeDays, Result result)
        {
            ResultValue dirVal;
            if (!Directory.Exists(path))
            {
                result.State = ResultState.Error;
                result.Message = "--ERROR: directory " + path + " does not exist!";
                dirVal = new ResultValue(ResultState.Error);
                dirVal.addValue("path", path);
                result.addValue("dirInfo", dirVal);
                return result;
            }

            var excluded = new List<string>((excludeDirs ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            int days;
            DateTime since = int.TryParse(maxAgeDays, out days) ? DateTime.Now.AddDays(-days) : DateTime.MinValue;
            bool withFiles = string.Equals(listFiles, "true", StringComparison.OrdinalIgnoreCase);
            var files = new List<string>();
            long bytes = 0;
            int count = 0;

            var pending = new Stack<string>();
            pending.Push(path);
            while (pending.Count > 0)
            {
                string dir = pending.Pop();
                try
                {
                    foreach (string file in Directory.GetFiles(dir, string.IsNullOrEmpty(filePattern) ? "*" : filePattern))
                    {
                        FileInfo fi = new FileInfo(file);
                        if (fi.LastWriteTime < since)
                        {
                            continue;
                        }
                        bytes += fi.Length;
                        count++;
                        if (withFiles)
                        {
                            files.Add(file);
                        }
                    }
                    if (includeSubDirectories)
                    {
                        foreach (string sub in Directory.GetDirectories(dir))
                        {
                            if (!excluded.Contains(Path.GetFileName(sub)))
                            {
                                pending.Push(sub);
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // directories that cannot be read are left out
                }
            }

            GenericUnit size = new GenericUnit(bytes, MeasurementUnit.B);
            ResultState state = ResultState.Ok;
            string note = string.Empty;
            if (!string.IsNullOrEmpty(errorSize) && size > new GenericUnit(errorSize))
            {
                state = ResultState.Error;
                note = " (more than " + errorSize.Replace("|", " ") + ")";
            }
            else if (!string.IsNullOrEmpty(warningSize) && size > new GenericUnit(warningSize))
            {
                state = ResultState.Warning;
                note = " (more than " + warningSize.Replace("|", " ") + ")";
            }
            else if (!string.IsNullOrEmpty(minSize) && new GenericUnit(minSize).getAsByte() > 0 && size < new GenericUnit(minSize))
            {
                state = ResultState.Error;
                note = " (less than " + minSize.Replace("|", " ") + ")";
            }

            result.State = state;
            result.Message = (state == ResultState.Ok ? "--OK: " : state == ResultState.Warning ? "--WARNING: " : "--ERROR: ")
                + "directory " + path + " holds " + size.getAsMByte() + " MB in " + count + " files" + note;
            dirVal = new ResultValue(state);
            dirVal.addValue("path", path);
            dirVal.addValue("sizeMB", size.getAsMByte());
            dirVal.addValue("fileCnt", count);
            if (withFiles)
            {
                dirVal.addValue("files", files);
            }
            result.addValue("dirInfo", dirVal);
            return result;
        }
    }
}
