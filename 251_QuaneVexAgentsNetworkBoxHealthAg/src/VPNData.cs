/*
 * Describes the health of one VPN link: its link id, the master box id, link, message and status
 * texts, a last-changed stamp, a status image reference and a title. All members are strings that
 * start empty, with no parsing or validation, so a fresh instance carries no status rather than a
 * default ok.
 */
namespace QuaneVex.Agents.NetworkBoxHealthAgent
{
    public class VPNData
    {
        private string gms_vpnlink_id = "";
        public string Gms_vpnlink_id
        {
            get { return gms_vpnlink_id; }
            set { gms_vpnlink_id = value; }
        }

        private string gms_vpnlink_master_boxid = "";
        public string Gms_vpnlink_master_boxid
        {
            get { return gms_vpnlink_master_boxid; }
            set { gms_vpnlink_master_boxid = value; }
        }

        private string health_vpn_link = "";
        public string Health_vpn_link
        {
            get { return health_vpn_link; }
            set { health_vpn_link = value; }
        }

        private string health_vpn_message = "";
        public string Health_vpn_message
        {
            get { return health_vpn_message; }
            set { health_vpn_message = value; }
        }

        /// <summary>
        /// Unlike HealthData and ServiceInfo, the status here is free text, not a HealthStatusCode,
        /// so comparing it with those enum values needs a conversion.
        /// </summary>
        private string health_vpn_status = "";
        public string Health_vpn_status
        {
            get { return health_vpn_status; }
            set { health_vpn_status = value; }
        }

        private string rec_lastchanged = "";
        public string Rec_lastchanged
        {
            get { return rec_lastchanged; }
            set { rec_lastchanged = value; }
        }

        private string status_image = "";
        public string Status_image
        {
            get { return status_image; }
            set { status_image = value; }
        }

        private string title = "";
        public string Title
        {
            get { return title; }
            set { title = value; }
        }
    }
}
