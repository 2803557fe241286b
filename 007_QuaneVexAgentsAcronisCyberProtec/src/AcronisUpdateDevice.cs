/*
 * Records a device name with its current and available version strings, each initialised to an
 * empty string.
 */
namespace QuaneVex.Agents.AcronisCyberProtectAgent
{
    public class AcronisUpdateDevice
    {
		public string Name { get; set; } = string.Empty;
		public string VersionCurrent { get; set; } = string.Empty;
		public string VersionAvailable { get; set; } = string.Empty;

		public AcronisUpdateDevice()
		{

		}
    }
}
