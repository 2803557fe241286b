/*
 * Holds one access protection user rule as parsed from the registry: its ID, its on/off state and
 * a readable label. Assigning Name recomputes NiceName through a fixed lookup table, so the label
 * changes only when the ID is set. The funcs class fills Name and State while parsing. The agent
 * then shows NiceName in remote rule lists and in per-rule result values.
 */
namespace QuaneVex.Agents.McAfeeVirusScanEnterprisolmeDor
{
    public class AccessProtectionUserRule
    {
        /// <summary>
        /// Empty until Name is assigned, so an instance that is never named reports an empty Name
        /// and an empty NiceName.
        /// </summary>
        private string name = string.Empty;
        private RuleState state;
        /// <summary>
        /// Cached label derived from name; it has no setter of its own, so the Name setter is the
        /// only place it changes.
        /// </summary>
        private string niceName = string.Empty;

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                // Recomputed on every assignment so the cached label follows the ID; for example
                // Name = "ASW02" gives the "Max Spyware/Block Temp scripts" label, while an ID not
                // in the table leaves NiceName equal to the ID.
                niceName = getNiceRuleName(name);
            }
        }

        public RuleState State
        {
            get { return state; }
            set { state = value; }
        }

        public string NiceName
        {
            get { return niceName; }
        }

        /// <summary>
        /// there is only an unknown id, so we map it to a readable name to help the user identify the rule
        /// </summary>
        /// <param name="internalName"></param>
        /// <returns></returns>
        private string getNiceRuleName(string internalName)
        {
            // Starts as the ID itself, so any ID without a case below comes back unchanged, and a
            // null ID falls to the default branch and comes back as null; the funcs class relies
            // on NiceName equalling the ID to tell that no label exists.
            var niceName = internalName;

            // Matching is exact and case-sensitive, so a lower-case ID or one with surrounding
            // spaces gets no label; the registry parser trims IDs before assigning them.
            switch (internalName)
            {
                // Each label reads "group/ description"; it is shown exactly as written, so
                // changing a label here changes the remote rule list and the nName values in
                // results.
                case "ASO01":
                    niceName = "Default Spyware/Protect FAV and IE";
                    break;
                case "ASW01":
                    niceName = "Max Spyware/Block CLSIDs,APPIDs";
                    break;
                case "ASW02":
                    niceName = "Max Spyware/Block Temp programs";
                    break;
                case "ASW03":
                    niceName = "Max Spyware/Block Temp scripts";
                    break;
                case "AVO02":
                    niceName = "Default Virus/Deactivated Reg and TaskManager";
                    break;
                case "AVO03":
                    niceName = "Default Virus/Changes of user policies";
                    break;
                case "AVO04":
                    niceName = "Default Virus/remote changes on  .exe and config files";
                    break;
                case "AVO05":
                    niceName = "Default Virus/ remote\\changes autorun";
                    break;
                case "AVO06":
                    niceName = "Default Virus/ abuse of .exe files";
                    break;
                case "AVO08":
                    niceName = "Default Virus/ windows proc spoofing";
                    break;
                case "AVO10":
                    niceName = "Default Virus/ sending fake emails due worms";
                    break;
                case "AVO11":
                    niceName = "Default Virus/ block IRC";
                    break;
                case "AVO12":
                    niceName = "Default Virus/ block tftp.exe";
                    break;
                // These two IDs sit after AVO12 and carry a Max label; case order does not affect
                // matching, since every case is a distinct constant.
                case "AVO07":
                    niceName = "Max Virus/ block non windows files with svchost";
                    break;
                case "AVO09":
                    niceName = "Max Virus/ protect address book data";
                    break;
                case "AVW02":
                    niceName = "Max Virus/ protect cache for password theft";
                    break;
                case "OB01":
                    niceName = "Breakout control/ read protection on shares";
                    break;
                case "OB02":
                    niceName = "Breakout control/ read write protection on shares";
                    break;
                case "CO01":
                    niceName = "default protection/ protect changes on mcafee files";
                    break;
                case "CO02":
                    niceName = "default protection/ protect MC Afee common management agent";
                    break;
                case "CO03":
                    niceName = "default protection/ protect MC Afee scan modul";
                    break;
                case "CO04":
                    niceName = "default protection/ protect firefox settings";
                    break;
                case "CO05":
                    niceName = "default protection/ protect IE settings";
                    break;
                case "CO06":
                    niceName = "default protection/ block shell extensions";
                    break;
                case "CO12":
                    niceName = "default protection/ protect network settings";
                    break;
                case "CO13":
                    niceName = "default protection/ executables in temp folder of common programs";
                    break;
                case "CO14":
                    niceName = "default protection/ HCP-URLs in IE deactivated";
                    break;
                case "CO15":
                    niceName = "default protection/ MC Afee process hooking";
                    break;
                case "COSP":
                    niceName = "default protection/ quit MC Afee processes";
                    break;
                case "CW01a":
                    niceName = "max protection/ register autorun";
                    break;
                case "CW01b":
                    niceName = "max protection/ register windows services";
                    break;
                case "CW02a":
                    niceName = "max protection/ new executables in windows folder";
                    break;
                case "CW02b":
                    niceName = "max protection/ new executables in program files folder";
                    break;
                case "CW04":
                    niceName = "max protection/ executables in 'downloaded program files'";
                    break;
                case "CW05":
                    niceName = "max protection/ block ftp communication";
                    break;
                case "CW06":
                    niceName = "max protection/ block http communication";
                    break;
                case "VM01":
                    niceName = "virtual computer/ quit VMware processes";
                    break;
                case "VM02":
                    niceName = "virtual computer/ changes VMware workstation settings";
                    break;
                case "VM03":
                    niceName = "virtual computer/ changes VMware server settings";
                    break;
                case "VM04":
                    niceName = "virtual computer/ files VMware computer";
                    break;
                default: break;
            }

            return niceName;
        }
    }
}
