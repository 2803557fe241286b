/*
 * Holds a volume's status text and drive letter; both start as empty strings, so Length checks
 * work on unset fields.
 */
namespace QuaneVex.Agents.VdsDiskHealthAgent
{
    public class DriveObject
    {
        private string status = string.Empty;
        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        private string driveLetter = string.Empty;
        public string DriveLetter
        {
            get { return driveLetter; }
            set { driveLetter = value; }
        }
    }
}
