/*
 * Holds one parsed backup job: its name, warning and error counts, and two StringBuilders that
 * collect error and warning text. The log parsers fill it in, and the health check classifies each
 * job by its counts.
 */
using System;
using System.Text;

namespace QuaneVex.Agents.NovaStorLocalBackupAgent
{
    class NovaLog
    {
        private System.Text.StringBuilder errorMsg = new System.Text.StringBuilder();
        private System.Text.StringBuilder warnMsg = new System.Text.StringBuilder();
        private string name;
        private int warnings;
        private int errors;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public int Warnings
        {
            get { return warnings; }
            set { warnings = value; }
        }
        public int Errors
        {
            get { return errors; }
            set { errors = value; }
        }
        public System.Text.StringBuilder ErrorMsg
        {
            get { return errorMsg; }
            set { errorMsg = value; }
        }          
        public System.Text.StringBuilder WarnMsg
        {
            get { return warnMsg; }
            set { warnMsg = value; }
        }
        public NovaLog(){}
        /// <summary>
        /// Used by the text-log parser, which has only a name and counts; the XML parser uses the
        /// empty constructor and raises the counts node by node.
        /// </summary>
        public NovaLog(String name,int warnings,int errors) 
        {
            this.name = name;
            this.warnings = warnings;
            this.errors = errors;
        }
    }
}
