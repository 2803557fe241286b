
/*
 * Holds one box's health snapshot as plain get/set properties with no logic of their own: a
 * customer-facing message, host and service messages with their status codes, an overall status
 * and a last-changed text. Strings start empty and statuses start as HealthStatusCode.ok, so a
 * fresh instance reads as healthy with no text until a caller fills it.
 */
namespace QuaneVex.Agents.NetworkBoxHealthAgent
{
    public class HealthData
    {
        private string customer_health_message = "";
        public string Customer_health_message
        {
            get { return customer_health_message; }
            set { customer_health_message = value; }
        }

        private string health_host_message = "";
        public string Health_host_message
        {
            get { return health_host_message; }
            set { health_host_message = value; }
        }

        private HealthStatusCode health_host_status = HealthStatusCode.ok;
        public HealthStatusCode Health_host_status
        {
            get { return health_host_status; }
            set { health_host_status = value; }
        }

        private string health_service_message = "";
        public string Health_service_message
        {
            get { return health_service_message; }
            set { health_service_message = value; }
        }

        private HealthStatusCode health_service_status = HealthStatusCode.ok;
        public HealthStatusCode Health_service_status
        {
            get { return health_service_status; }
            set { health_service_status = value; }
        }

        /// <summary>
        /// The overall status is stored on its own and is not computed from the host or service
        /// status here, so a caller sets it separately.
        /// </summary>
        private HealthStatusCode health_status = HealthStatusCode.ok;
        public HealthStatusCode Health_status
        {
            get { return health_status; }
            set { health_status = value; }
        }

        private string rec_lastchanged = "";
        public string Rec_lastchanged
        {
            get { return rec_lastchanged; }
            set { rec_lastchanged = value; }
        }
    }
}
