/*
 * Holds one named check as a fixed set of strings (a name, a command argument and a search
 * string), plus SearchStringGerman. SearchStringGerman is the only value that can change after
 * construction.
 */
namespace QuaneVex.Agents.ActiveDirectoryCheckAgent
{
    public class ADTest
    {
        private string testName;
        private string cmdArg;
        private string searchString;
        private string searchStringGerman;

        public string TestName
        {
            get { return this.testName; }
        }

        public string CmdArg
        {
            get { return this.cmdArg; }
        }

        public string SearchString
        {
            get { return this.searchString; }
        }

        public string SearchStringGerman
        {
            get { return this.searchStringGerman; }
            // SearchStringGerman is the only property with a setter, so it can replace the "N/A"
            // left by the three-argument constructor.
            set { this.searchStringGerman = value; }
        }

        public ADTest(string testName, string cmdArg, string searchString, string searchStringGerman)
        {
            this.testName = testName;
            this.cmdArg = cmdArg;
            this.searchString = searchString;
            this.searchStringGerman = searchStringGerman;
        }

        public ADTest(string testName, string cmdArg, string searchString)
        {
            this.testName = testName;
            this.cmdArg = cmdArg;
            this.searchString = searchString;
            // Without a fourth argument this string is the literal "N/A" rather than null, so this
            // constructor never leaves SearchStringGerman null.
            this.searchStringGerman = "N/A";
        }
    }   
}
