/*
 * Holds one channel row parsed from the channel listing: the channel's name and its state text,
 * both starting as empty strings. No Equals override is declared, so list lookups compare
 * references.
 */
using System;

namespace QuaneVex.Agents.AsteriskHealthAgent
{
    class AsteriskChannel
    {
        private string channelName = String.Empty;
        private string channelState = String.Empty;

        public AsteriskChannel()
        {
        }


        public string ChannelName
        {
            get
            {
                return channelName;
            }
            set
            {
                channelName = value;
            }
        }


        public string ChannelState
        {
            get
            {
                return channelState;
            }
            set
            {
                channelState = value;
            }
        }


    }
}
