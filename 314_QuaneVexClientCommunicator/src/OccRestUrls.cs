/*
 * Holds the three base URLs for the Config, Queue and Push channels. They come either from one
 * connector URL used for all three or from the matching master container properties. Private
 * setters fix them after construction.
 */
using QuaneVex.Interfaces;
using QuaneVex.DataTypes.Domain;

namespace QuaneVex.Client.Communicator
{
    public class OccRestUrls : ICloudUrls
    {
        public OccRestUrls(string occConnector)
        {
            this.Config = occConnector;
            this.Queue = occConnector;
            this.Push = occConnector;
        }

        public OccRestUrls(MasterContainerProperties properties)
        {
            this.Config = properties.ServletUrl;
            this.Queue = properties.QueueUrl;
            this.Push = properties.PushUrl;
        }

        public string Config
        {
            get;
            private set;
        }

        public string Queue
        {
            get;
            private set;
        }

        public string Push
        {
            get;
            private set;
        }
    }
}
