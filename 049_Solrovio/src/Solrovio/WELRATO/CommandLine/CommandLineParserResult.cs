/*
 * Collects what the parser produced: the filled arguments, every error message, and flags for help
 * and missing required input. HasErrors and ErrorText are derived from Errors.
 */
using System.Collections.Generic;

namespace Solrovio.WELRATO.CommandLine
{
    public class CommandLineParserResult
    {
        public ApplicationArguments ApplicationArguments { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public bool HelpCalled { get; set; }
        public bool HasErrors => Errors.Count > 0;
        public string ErrorText => string.Join("; ", Errors);
        public bool HasMissingRequiredArgument { get; set; }
        internal bool CommandSeen { get; set; }
        internal bool JobIdSeen { get; set; }
    }
}
