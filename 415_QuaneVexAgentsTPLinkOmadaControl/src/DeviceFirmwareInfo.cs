/*
 * Holds firmware details for a device: current version, another version string and release notes,
 * each starting as an empty string rather than null.
 */
namespace QuaneVex.Agents.TPLinkOmadaControllerAgent
{
    public class DeviceFirmwareInfo
    {
        private string curVers = string.Empty;

        public string CurVers { get { return this.curVers; } set { this.curVers = value; } }

        private string lastVers = string.Empty;

        public string LastVers { get { return this.lastVers; } set { this.lastVers = value; } }

        private string releaseNotes = string.Empty;

        public string ReleaseNotes { get { return this.releaseNotes; } set { this.releaseNotes = value; } }
    }
}
