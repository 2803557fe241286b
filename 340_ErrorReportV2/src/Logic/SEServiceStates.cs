/*
 * Records one service's name, startname, status and start mode as public string fields filled in
 * by the constructor. Values are stored as given, unchecked, and stay writable afterwards.
 */
using System.ServiceProcess;
using System.Management;

namespace ErrorReportV2.Logic
{
    class SEServiceStates
    {
        public string name = string.Empty;
        public string startname = string.Empty;
        public string status = string.Empty;
        public string startmode = string.Empty;

        public SEServiceStates(string name, string startname, string status, string startmode)
        {
            this.name = name;
            this.startname = startname;
            this.status = status;
            this.startmode = startmode;
        }
    }
}
