/*
 * Searches text files for lines containing "positive" or "bad" key terms and groups the hits by
 * file. The public findMatchingLines overloads either take a list of paths or expand one path
 * holding * or ? into the matching files, then all hand off to findLines. findLines opens each
 * file for reading and either scans it line by line, classifying each line with
 * containsSearchWordsComplete, or reads it whole and collects regex hits with getAllMatches. Every
 * scanned file gets a FileData entry, empty when nothing matched, holding one LineInfo per hit.
 * Bad terms are tested before positive ones, so in line mode a line containing both counts as bad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaneVex.Agents.Helpers.Windows.LogAnalyser
{
    /// <summary>
    /// SEE-1201 HELPER Log Analyser
    /// </summary>
    public class LogAnalyser
    {
        /// <summary>
        /// With regex checking off, each term is matched only as a case-insensitive substring of a
        /// line (or, in whole-file mode, as an escaped literal pattern).
        /// </summary>
        public static Dictionary<string, FileData> findMatchingLines(string[] fileNames, List<string> posKeys, List<string> badKeys, bool wholeFile)
        {
            return findLines(fileNames, posKeys, badKeys, wholeFile);
        }

        /// <summary>
        /// Same as the overload above, but checkForRegex lets terms also be compiled and matched as
        /// regular expressions.
        /// </summary>
        public static Dictionary<string, FileData> findMatchingLines(string[] fileNames, List<string> posKeys, List<string> badKeys, bool wholeFile, bool checkForRegex)
        {
            return findLines(fileNames, posKeys, badKeys, wholeFile, checkForRegex);
        }

        /// <summary>
        /// A path with * or ? is split into folder and mask. For example, "C:\logs\*.log" with
        /// recursive false searches "C:\logs" for "*.log" in the top directory only. A bare mask
        /// such as "*.log" has an empty directory part, so the current directory "." is searched.
        /// Any other path is taken as one file and is not checked here; File.Open in findLines
        /// throws if it is missing.
        /// </summary>
        public static Dictionary<string, FileData> findMatchingLines(string filePath, Boolean recursive, List<string> posKeys, List<string> badKeys, bool wholeFile)
        {
            String[] files = null;
            if (filePath.Contains("*") || filePath.Contains("?"))
            {
                String folder = Path.GetDirectoryName(filePath);
                if (String.IsNullOrEmpty(folder))
                {
                    folder = ".";
                }
                String mask = Path.GetFileName(filePath);
                SearchOption sO = SearchOption.AllDirectories;
                if (!recursive)
                {
                    sO = SearchOption.TopDirectoryOnly;
                }
                files = Directory.GetFiles(folder, mask, sO);
            }
            else
            {
                files = new string[] { filePath };
            }

            return findLines(files, posKeys, badKeys, wholeFile);
        }

        /// <summary>
        /// Expands the path exactly like the overload above, then passes checkForRegex through so
        /// terms can also act as regular expressions.
        /// </summary>
        public static Dictionary<string, FileData> findMatchingLines(string filePath, Boolean recursive, List<string> posKeys, List<string> badKeys, bool wholeFile, bool checkForRegex)
        {
            String[] files = null;
            if (filePath.Contains("*") || filePath.Contains("?"))
            {
                String folder = Path.GetDirectoryName(filePath);
                if (String.IsNullOrEmpty(folder))
                {
                    folder = ".";
                }
                String mask = Path.GetFileName(filePath);
                SearchOption sO = SearchOption.AllDirectories;
                if (!recursive)
                {
                    sO = SearchOption.TopDirectoryOnly;
                }
                files = Directory.GetFiles(folder, mask, sO);
            }
            else
            {
                files = new string[] { filePath };
            }

            return findLines(files, posKeys, badKeys, wholeFile, checkForRegex);
        }

        /// <summary>
        /// Delegates with regex checking off, so the literal-only behaviour is chosen in one place.
        /// </summary>
        private static Dictionary<String, FileData> findLines(string[] fileNames, List<string> posKeys, List<string> badKeys, bool wholeFile)
        {
            return findLines(fileNames, posKeys, badKeys, wholeFile, false);
        }

        /// <summary>
        /// Builds the result keyed by file name. When checkForRegex is set, every term from both
        /// lists is first compiled into regexTerms so the per-line and whole-file searches can look
        /// patterns up by their text. In line mode a term matches if it occurs literally or its
        /// compiled regex matches. In whole-file mode only the dictionary of regexes handed to
        /// getAllMatches is searched.
        /// </summary>
        private static Dictionary<String, FileData> findLines(string[] fileNames, List<string> posKeys, List<string> badKeys, bool wholeFile, bool checkForRegex)
        {
            Dictionary<String, FileData> fileWithData = new Dictionary<string, FileData>();
            Dictionary<String, Regex> regexTerms = new Dictionary<string, Regex>();
            // Multiline is used for whole-file reads so that ^ and $ anchor at each line inside
            // the single text block instead of only at its ends.
            RegexOptions options = (wholeFile) ? RegexOptions.Multiline | RegexOptions.Compiled : RegexOptions.Compiled;
            if (checkForRegex)
            {
                foreach (String key in posKeys)
                {
                    try
                    {
                        // A term that is not a valid pattern throws here and is left out of
                        // regexTerms, so it can only match as a literal substring later.
                        Regex reg = new Regex(key, options);
                        // A term listed twice, or in both lists, is compiled once; the first
                        // occurrence wins.
                        if (!regexTerms.ContainsKey(key))
                        {
                            regexTerms.Add(key, reg);
                        }
                    }
                    catch (Exception e) { }
                }
                // Bad terms go into the same dictionary as positive ones; the bad/positive
                // distinction comes from which list is walked, not from the dictionary.
                foreach (String key in badKeys)
                {
                    try
                    {
                        Regex reg = new Regex(key, options);
                        if (!regexTerms.ContainsKey(key))
                        {
                            regexTerms.Add(key, reg);
                        }
                    }
                    catch (Exception e) { }
                }
            }
            foreach (String fileName in fileNames)
            {
                Boolean found = false;
                // FileShare.ReadWrite allows opening a file that another process still holds open
                // for writing.
                using (StreamReader r = new StreamReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    // Line numbers in line mode are one-based: the first line read is reported as
                    // 1.
                    int lineNumber = 1;
                    String line = String.Empty;
                    // Classification code: -1 no hit, 0 bad term hit, 1 positive term hit.
                    int boolResult = -1;
                    if (!wholeFile)
                    {
                        while ((line = r.ReadLine()) != null)
                        {
                            if (checkForRegex)
                            {
                                // With regexes enabled the compiled patterns are consulted when
                                // the literal test fails.
                                boolResult = containsSearchWordsComplete(line, posKeys, badKeys, regexTerms);
                            }
                            else
                            {
                                boolResult = containsSearchWord(line, posKeys, badKeys);
                            }
                            if (boolResult != -1)
                            {
                                found = true;
                                LineInfo lineInfo = new LineInfo();
                                lineInfo.FileName = fileName;
                                lineInfo.LineNumber = lineNumber;
                                lineInfo.Line = line;
                                // LineInfo defaults to IsPositive true, so only bad hits need the
                                // flag changed.
                                if (boolResult == 0)
                                {
                                    lineInfo.IsPositive = false;
                                }
                                // The first hit in a file creates its FileData; later hits append
                                // to the same list.
                                if (fileWithData.ContainsKey(lineInfo.FileName))
                                {
                                    fileWithData[lineInfo.FileName].Lines.Add(lineInfo);
                                }
                                else
                                {
                                    FileData data = new FileData();
                                    data.Lines = new List<LineInfo>() { lineInfo };
                                    fileWithData.Add(lineInfo.FileName, data);
                                }
                            }
                            lineNumber++;
                        }
                        // A file with no hits still gets an entry with an empty Lines list, so
                        // every scanned file appears in the result.
                        if (!found)
                        {
                            FileData data = new FileData();
                            fileWithData.Add(fileName, data);
                        }
                        if (!wholeFile)
                        {
                            // After the loop lineNumber is one past the last line read, e.g. a
                            // three-line file leaves 4 and an empty file leaves 1.
                            fileWithData[fileName].LineNumber = lineNumber;
                        }
                    }
                    else
                    {
                        // The whole file is held in memory as one string so patterns can be
                        // matched across it.
                        String text = r.ReadToEnd();
                        List<LineInfo> lines = new List<LineInfo>();
                        if (checkForRegex)
                        {
                            // Only terms that compiled into regexTerms are searched here; a term
                            // that failed to compile finds nothing in this mode.
                            lines = getAllMatches(text, posKeys, badKeys, regexTerms);
                        }
                        else
                        {
                            // Without regexes each term is looked for literally, ignoring case as
                            // the line-by-line search does.
                            lines = getAllMatches(text, posKeys, badKeys, posKeys.Concat(badKeys).Distinct().ToDictionary(key => key, key => new Regex(Regex.Escape(key), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)));
                        }
                        if (lines.Count > 0)
                        {
                            found = true;
                            foreach (LineInfo lineInfo in lines)
                            {
                                // getAllMatches does not know the file, so the name is filled in
                                // here before grouping.
                                lineInfo.FileName = fileName;
                                if (boolResult == 0)
                                {
                                    lineInfo.IsPositive = false;
                                }
                                if (fileWithData.ContainsKey(lineInfo.FileName))
                                {
                                    fileWithData[lineInfo.FileName].Lines.Add(lineInfo);
                                }
                                else
                                {
                                    FileData data = new FileData();
                                    data.Lines = new List<LineInfo>() { lineInfo };
                                    fileWithData.Add(lineInfo.FileName, data);
                                }
                            }
                        }
                        // As in line mode, a file without matches is still added with an empty
                        // Lines list; its LineNumber stays -1.
                        if (!found)
                        {
                            FileData data = new FileData();
                            fileWithData.Add(fileName, data);
                        }
                    }
                }
            }
            return fileWithData;
        }

        /// <summary>
        /// Is there such a word within
        /// </summary>
        /// <param name="line">searchable line</param>
        /// <param name="posKey">list with searchable key words</param>
        /// <returns></returns>
        private static int containsSearchWord(String line, List<String> posKey, List<String> badKeys)
        {
            // Passing null for regexTerms reduces the test to case-insensitive, culture-invariant
            // substring checks, returning -1, 0 or 1 as containsSearchWordsComplete does.
            return containsSearchWordsComplete(line, posKey, badKeys, null);
        }

        /// <summary>
        /// Gives the same classification as containsSearchWordsComplete, but tests a regex with
        /// Match(...).Success, which stops at the first match rather than collecting all of them.
        /// </summary>
        private static int containsSearchWord(String line, List<String> posKey, List<String> badKeys, Dictionary<string, Regex> regexTerms)
        {
            if (badKeys.Count > 0 && badKeys.Any(val =>
                {
                    if (line.IndexOf(val, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        return true;
                    }
                    else if (regexTerms != null)
                    {
                        if (regexTerms.ContainsKey(val))
                        {
                            return regexTerms[val].Match(line).Success;
                        }
                    }
                    else
                    {
                        return false;
                    }
                    return false;
                }))
            {
                return 0;
            }
            if (posKey.Count > 0 && posKey.Any(val =>
                {
                    if (line.IndexOf(val, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        return true;
                    }
                    else if (regexTerms != null)
                    {
                        if (regexTerms.ContainsKey(val))
                        {
                            return regexTerms[val].Match(line).Success;
                        }
                    }
                    else
                    {
                        return false;
                    }
                    return false;
                }))
            {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Classifies one line: 0 if any bad term hits, else 1 if any positive term hits, else -1.
        /// A term hits when it occurs as a case-insensitive substring or, if regexTerms holds a
        /// pattern for it, the pattern matches. Example: bad ["error"], positive ["started"], line
        /// "Service started with Error" gives 0. An empty list skips its check.
        /// </summary>
        private static int containsSearchWordsComplete(String line, List<String> posKey, List<String> badKeys, Dictionary<string, Regex> regexTerms)
        {
            if (badKeys.Count > 0 && badKeys.Any(val =>
            {
                // The literal test runs first; the regex is consulted only when the term does not
                // occur verbatim.
                if (line.IndexOf(val, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    return true;
                }
                else if (regexTerms != null)
                {
                    if (regexTerms.ContainsKey(val))
                    {
                        Regex reg = regexTerms[val];
                        bool result = false;
                        if (reg.Matches(line).Count > 0)
                        {
                            result = true;
                        }
                        return result;
                    }
                }
                else
                {
                    return false;
                }
                return false;
            }))
            {
                return 0;
            }
            // Positive terms are only reached when no bad term matched, which is what gives bad
            // terms priority.
            if (posKey.Count > 0 && posKey.Any(val =>
            {
                if (line.IndexOf(val, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    return true;
                }
                else if (regexTerms != null)
                {
                    if (regexTerms.ContainsKey(val))
                    {
                        Regex reg = regexTerms[val];
                        bool result = false;
                        if (reg.Matches(line).Count > 0)
                        {
                            result = true;
                        }
                        return result;
                    }
                }
                else
                {
                    return false;
                }
                return false;
            }))
            {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Produces one LineInfo per regex match in the whole text: all bad terms first with
        /// IsPositive false, then positive terms with IsPositive true. Unlike line mode, one line
        /// can appear many times, once per match per term, and as both bad and positive. Terms
        /// without an entry in regexTerms add nothing. Any exception during the scan is caught and
        /// the matches collected so far are returned.
        /// </summary>
        private static List<LineInfo> getAllMatches(String text, List<String> posKey, List<String> badKeys, Dictionary<string, Regex> regexTerms)
        {
            List<LineInfo> allLineMatches = new List<LineInfo>();
            try
            {
                if (badKeys.Count > 0)
                {//detect block terms
                    badKeys.ForEach(val =>
                    {
                        if (regexTerms != null)
                        {
                            if (regexTerms.ContainsKey(val))
                            {
                                MatchCollection mc = regexTerms[val].Matches(text);
                                if (mc.Count > 0)
                                {
                                    List<int> positions = new List<int>();
                                    // Splitting on '\n' keeps indexes in step with lineNrFromPos;
                                    // with CRLF files each line text keeps its trailing '\r'.
                                    String[] lines = text.Split(new char[] { '\n' });
                                    foreach (Match match in mc)
                                    {
                                        LineInfo info = new LineInfo();
                                        info.IsPositive = false;
                                        // Zero-based index of the line holding the match start,
                                        // used to pick the line text from lines.
                                        info.LineNumber = lineNrFromPos(text, match.Index);
                                        info.Line = lines[info.LineNumber];
                                        int count = 0;
                                        bool checkForMore = true;
                                        // The matched text is then looked up literally from the
                                        // start of the file. positions records occurrences already
                                        // claimed by earlier matches of this term, so the n-th
                                        // identical match claims the n-th unclaimed occurrence.
                                        // The loop is capped at the number of matches.
                                        int position = text.IndexOf(match.ToString());

                                        while ((position >= 0) && count < mc.Count && checkForMore)
                                        {
                                            if (!positions.Contains(position))
                                            {
                                                positions.Add(position);
                                                // LineNumber is replaced by the number of
                                                // '\n'-separated pieces up to the occurrence, which
                                                // is one-based. For a match on the third line,
                                                // lineNrFromPos gives 2, lines[2] is that line's
                                                // text, and LineNumber becomes 3.
                                                info.LineNumber = text.Substring(0, position).Split('\n').Length;
                                                checkForMore = false;
                                            }
                                            else
                                            {
                                                position = text.IndexOf(match.ToString(), position + 1);
                                            }
                                            count++;
                                        }
                                        allLineMatches.Add(info);
                                    }
                                }
                            }
                        }
                    });
                }//posKey
                if (posKey.Count > 0)
                {
                    posKey.ForEach(val =>
                    {
                        if (regexTerms != null)
                        {
                            if (regexTerms.ContainsKey(val))
                            {
                                MatchCollection mc = regexTerms[val].Matches(text);
                                if (mc.Count > 0)
                                {
                                    // positions starts empty for each term, so occurrences claimed
                                    // by one term do not block another.
                                    List<int> positions = new List<int>();
                                    String[] lines = text.Split(new char[] { '\n' });
                                    foreach (Match match in mc)
                                    {
                                        LineInfo info = new LineInfo();
                                        info.IsPositive = true;
                                        info.LineNumber = lineNrFromPos(text, match.Index);
                                        info.Line = lines[info.LineNumber];

                                        int position = text.IndexOf(match.ToString());
                                        int count = 0;
                                        bool checkForMore = true;

                                        while ((position >= 0) && count < mc.Count && checkForMore)
                                        {
                                            if (!positions.Contains(position))
                                            {
                                                positions.Add(position);
                                                info.LineNumber = text.Substring(0, position).Split('\n').Length;
                                                checkForMore = false;
                                            }
                                            else
                                            {
                                                position = text.IndexOf(match.ToString(), position + 1);
                                            }
                                            count++;
                                        }
                                        allLineMatches.Add(info);
                                    }
                                }
                            }
                        }
                    });
                }
            }
            catch (Exception e) { }
            return allLineMatches;
        }

        /// <summary>
        /// Counts '\n' characters before indexPosition, giving a zero-based line index; for
        /// "a\nb\nc" and index 4 (the 'c') the result is 2.
        /// </summary>
        private static int lineNrFromPos(string input, int indexPosition)
        {
            int lineNumber = 0;
            for (int i = 0; i < indexPosition; ++i)
            {
                if (input[i] == '\n')
                {
                    ++lineNumber;
                }
            }
            return lineNumber;
        }
    }

    /// <summary>
    /// class to store information about matching lines
    /// SEE-1201 HELPER Log Analyser
    /// </summary>
    public class LineInfo
    {
        /// <summary>
        /// file which contains line
        /// </summary>
        private String fileName = String.Empty;
        /// <summary>
        /// Set by findLines after the LineInfo is created, so it is empty until then.
        /// </summary>
        public String FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        /// <summary>
        /// which line number (in the file)
        /// </summary>
        private long lineNumber = -1;
        /// <summary>
        /// -1 means not yet set; findLines reports one-based numbers in both modes.
        /// </summary>
        public long LineNumber
        {
            get { return lineNumber; }
            set { lineNumber = value; }
        }

        /// <summary>
        /// the line
        /// </summary>
        private string line = String.Empty;
        public string Line
        {
            get { return line; }
            set { line = value; }
        }

        /// <summary>
        /// is it a positive line or negative (drops)
        /// </summary>
        private bool isPositive = true;
        /// <summary>
        /// Defaults to true; bad-term hits set it to false.
        /// </summary>
        public bool IsPositive
        {
            get { return isPositive; }
            set { isPositive = value; }
        }
    }

    /// <summary>
    /// SEE-1201 HELPER Log Analyser
    /// </summary>
    public class FileData
    {
        /// <summary>
        /// where does the file end
        /// </summary>
        private long lineNumber = -1;
        /// <summary>
        /// Stays -1 in whole-file mode; in line mode findLines sets it to one past the last line
        /// read.
        /// </summary>
        public long LineNumber
        {
            get { return lineNumber; }
            set { lineNumber = value; }
        }

        /// <summary>
        /// list with lines within file which contain matching lines
        /// </summary>
        private List<LineInfo> lines = new List<LineInfo>();
        /// <summary>
        /// Starts as an empty list so files without hits expose an empty Lines rather than null;
        /// findLines replaces it with a new list on the first hit.
        /// </summary>
        public List<LineInfo> Lines
        {
            get { return lines; }
            set { lines = value; }
        }
    }
}
