using System.Collections.Generic;
using System.IO;
using QuaneVex.Agents.Helpers.Windows.LogAnalyser;
using Xunit;

namespace Agent.Tests
{
    public class LogAnalyserTests
    {
        [Fact]
        public void The_whole_file_search_without_regexes_finds_a_term_as_written()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "started\nERROR: disk full (sda1)\nstopped\n");
            try
            {
                var found = LogAnalyser.findMatchingLines(new[] { file }, new List<string>(), new List<string> { "error: disk full (sda1)" }, true);

                var line = Assert.Single(found[file].Lines);
                Assert.False(line.IsPositive);
                Assert.Equal(2, line.LineNumber);
                Assert.Equal("ERROR: disk full (sda1)", line.Line);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
