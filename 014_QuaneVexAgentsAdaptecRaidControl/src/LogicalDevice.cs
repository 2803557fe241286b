/*
 * Pairs a logical device's name with its status string. Both are plain properties and start null.
 */
namespace QuaneVex.Agents.AdaptecRaidControllerAgent
{
    public class LogicalDevice
    {
        private string deviceName;
        private string status;

        public string DeviceName
        {
            get { return deviceName; }
            set { deviceName = value; }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }
    }
}
