using System.Collections.Generic;

namespace QuaneVex.DataTypes.Domain
{
    /// <summary>
    /// the parameter of a container
    /// </summary>
    public class ContainerProperties
    {
        /// <summary>
        /// Off unless a caller turns it on.
        /// </summary>
        private bool fakeUpnp = false;
        /// <summary>
        /// should the container fake a upnp device to check if upnp is available?
        /// </summary>
        public bool FakeUpnp
        {
            get { return fakeUpnp; }
            set { fakeUpnp = value; }
        }

        /// <summary>
        /// the number of the client
        /// </summary>
        public int CustomerNr
        {
            get { return customerNr; }
            set { customerNr = value; }
        }

        /// <summary>
        /// Starts at 0 and is not tied to portList; changing one does not update the other.
        /// </summary>
        private int portInUse = 0;
        /// <summary>
        /// the port in use
        /// </summary>
        public int PortInUse
        {
            get { return portInUse; }
            set { portInUse = value; }
        }

        /// <summary>
        /// the ports this container is using
        /// </summary>
        public List<int> PortList
        {
            // The getter returns a copy, so changes to the returned list do not reach portList.
            // The setter stores the caller's list itself, so later changes made through that
            // reference do show up. Reading before a list is set throws ArgumentNullException.
            get { return new List<int>(portList); }
            set { portList = value; }
        }

        /// <summary>
        /// the ports this container is using as a queue (so you can give out packages in a specific order=
        /// </summary>
        public Queue<int> PortQueue
        {
            // Builds a new queue from a fresh copy on every read, so dequeuing never uses up the
            // stored ports. With ports [5000, 5001], each read of PortQueue dequeues 5000 first
            // again.
            get { return new Queue<int>(PortList); }
        }

        /// <summary>
        /// the secret key of the container so that the servlet can talk to him
        /// </summary>
        public string SecretKey
        {
            get { return secretKey; }
            set { secretKey = value; }
        }

        /// <summary>
        /// the containerId (UUID)
        /// </summary>
        public string ContainerId
        {
            get { return containerId; }
            set { containerId = value; }
        }

        /// <summary>
        /// the base url where the servlet is
        /// </summary>
        public string ServletUrl { get; set; }

        public ProxyConfig ProxyConfig { get; set; }

        public string[] ExecutableThumbprints { get; set; }

        /// <summary>
        /// the base url where the push servlet is
        /// </summary>
        public string PushUrl { get; set; }

        /// <summary>
        /// the url where the queue proxy servlet is
        /// </summary>
        public string QueueUrl { get; set; }

        /// <summary>
        /// a description of the container
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// the URLs that are used for downloads
        /// </summary>
        public string[] UpdateDownloadHosts {
            // A new array is built on every read. Its third entry follows ServletUrl and is null
            // while ServletUrl is unset.
            get { return new string[]{ "https://edge.monitorhost.example/", "https://update.monitorhost.example/download/", ServletUrl}; }
        }

        /// <summary>
        /// the monitoring interval to check for changes of the se program
        /// </summary>
        public int MonitoringCheckInterval
        {
            get { return monitoringCheckInterval; }
            set { monitoringCheckInterval = value; }
        }

        /// <summary>
        /// the monitoring interwall to make the measurement
        /// </summary>
        public int MonitoringMeasureInterval
        {
            get { return monitoringMeasureInterval; }
            set { monitoringMeasureInterval = value; }
        }

        /// <summary>
        /// number of structure errors until an erro log is created
        /// </summary>
        public int MonitoringErrorCycles
        {
            get { return monitoringErrorCycles; }
            set { monitoringErrorCycles = value; }
        }

        /// <summary>
        /// max amount of ram measurment can consume
        /// </summary>
        public int MonitoringMaxRam
        {
            get { return monitoringMaxRam; }
            set { monitoringMaxRam = value; }
        }

        /// <summary>
        /// max amOUNT of cpu a measurment can consume
        /// </summary>
        public int MonitoringMaxCpu
        {
            get { return monitoringMaxCpu; }
            set { monitoringMaxCpu = value; }
        }

        /// <summary>
        /// Int settings left unset read as 0, for example both monitoring intervals and the RAM and
        /// CPU limits.
        /// </summary>
        private int customerNr;
        private string secretKey;
        private List<int> portList;
        private string containerId;
        private string description;
        private int monitoringCheckInterval;
        private int monitoringMeasureInterval;
        private int monitoringErrorCycles;
        private int monitoringMaxRam;
        private int monitoringMaxCpu;
    }
}
