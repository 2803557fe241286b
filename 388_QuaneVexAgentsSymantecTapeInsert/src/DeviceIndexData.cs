/*
 * Holds one tape device row read from the backup database (display name, device ID and the ID of
 * the media it holds), all as strings that default to empty rather than null.
 */
namespace QuaneVex.Agents.SymantecTapeInsertedAgent
{
    class DeviceIndexData
    {
        private string name = string.Empty;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        private string deviceID = string.Empty;
        public string DeviceID
        {
            get { return deviceID; }
            set { deviceID = value; }
        }
        private string mediaID = string.Empty;
        public string MediaID
        {
            get { return mediaID; }
            set { mediaID = value; }
        }
    }
}
