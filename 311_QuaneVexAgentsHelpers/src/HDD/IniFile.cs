using System;
using System.Collections.Generic;
using System.IO;

namespace QuaneVex.Agents.Helpers.HDD
{
    /// <summary>Reads values of an INI file ([section] key=value); read gives "" for a missing entry.</summary>
    public class IniFile
    {
        private readonly Dictionary<string, Dictionary<string, string>> sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IniFile(string path)
        {
            var current = string.Empty;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                if (!sections.TryGetValue(current, out var entries))
                    sections[current] = entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                entries[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
            }
        }

        public string read(string section, string key)
        {
            return sections.TryGetValue(section, out var entries) && entries.TryGetValue(key, out var value) ? value : string.Empty;
        }
    }
}
