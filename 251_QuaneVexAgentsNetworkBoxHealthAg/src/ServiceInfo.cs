
/*
 * Holds one service's health entry, as stored in HealthMetric.ServiceInfoLists: a display name, a
 * message and a status code; all setters store values unchecked.
 */
namespace QuaneVex.Agents.NetworkBoxHealthAgent
{
    public class ServiceInfo
    {
        private string gms_service_nice = "";
        public string Gms_service_nice
        {
            get { return gms_service_nice; }
            set { gms_service_nice = value; }
        }

        private string health_service_message = "";
        public string Health_service_message
        {
            get { return health_service_message; }
            set { health_service_message = value; }
        }

        /// <summary>
        /// An entry created without setting this reports HealthStatusCode.ok.
        /// </summary>
        private HealthStatusCode health_service_status = HealthStatusCode.ok;
        public HealthStatusCode Health_service_status
        {
            get { return health_service_status; }
            set { health_service_status = value; }
        }
    }
}
