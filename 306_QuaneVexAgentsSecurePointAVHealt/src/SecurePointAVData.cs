/*
 * Holds one snapshot of antivirus state, filled by either the registry reader or the COM wrapper
 * reader and then graded by the health check; the list and both info objects start non-null, so a
 * reader only fills what it finds.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.SecurePointAVHealthAgent
{
    public class SecurePointAVData
    {
        List<VirusObject> activeVirusInfections = new List<VirusObject>();

        public List<VirusObject> ActiveVirusInfections { get => activeVirusInfections; set => activeVirusInfections = value; }

        LastUpdateAVObject updateInfo = new LastUpdateAVObject();
        LicenseInformationObject licInfo = new LicenseInformationObject();
        /// <summary>
        /// Starts false, so a reader that fails before reaching the protection flag leaves the
        /// guard reported as deactivated.
        /// </summary>
        bool isProtectionEnabled = false;

        public LastUpdateAVObject UpdateInfo { get => updateInfo; set => updateInfo = value; }
        public LicenseInformationObject LicenseInfo { get => licInfo; set => licInfo = value; }
        public bool IsProtectionEnabled { get => isProtectionEnabled; set => isProtectionEnabled = value; }
    }
}
