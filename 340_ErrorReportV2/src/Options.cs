/*
 * Declares the command-line switches that Program parses with CommandLineParser. Each property is
 * filled from its short or long flag, and Program reads them after parsing to choose and run a
 * console command.
 */
using System.Collections.Generic;
using CommandLine;

namespace ErrorReportV2
{
    internal class Options
    {
        /// <summary>
        /// Marked Required, as is -c. If either is missing, parsing fails and Program keeps a
        /// default Options whose Nogui is false, so no command runs.
        /// </summary>
        [Option('n', "nogui", Required = true)]
        public bool Nogui { get; set; }

        [Option('c', "command", Required = true, HelpText = "Command to run")]
        public string Command { get; set; }

        [Option('h', "hotfixnumbers", HelpText = "Hotfixnumber which installs according Hotfix")]
        public string Hotfixnumbers { get; set; }

        [Option('u', "upload", Default = false, HelpText = "Upload the created zipfile automatically")]
        public bool upload { get; set; }

        [Option('p', "path", HelpText = "Path to save the zipfile to")]
        public string Path { get; set; }

        [Option('k', "killConsole", Default = false, HelpText = "Close the console automatically after the process finished")]
        public bool KillConsole { get; set; }

        /// <summary>
        /// -s splits one argument on commas. For example, "-s CUSTOM,host,8080,u,d,p" gives six
        /// entries, and "-s NO" gives one. Program accepts only these two counts.
        /// </summary>
        [Option('s', "settings", Separator = ',', HelpText = "Settings for a proxy test, seperate args with a comma")]
        public IList<string> Settings { get; set; }

        [Option('o', "overwrite", Default = false, HelpText = "Overwrite the current proxy settings with the submitted ones")]
        public bool Overwrite { get; set; }
    }
}
