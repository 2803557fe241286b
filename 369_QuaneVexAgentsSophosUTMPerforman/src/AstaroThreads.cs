/*
 * Holds six int counters, one each for firewall, IPS, AV, spam, spyware and URL, each exposed
 * through a plain get/set.
 */
namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    public class AstaroThreads
    {
        /// <summary>
        /// Every counter starts at 0, so an unset counter reads the same as a reading of zero. No
        /// setter bounds its value, so negatives are stored as given.
        /// </summary>
        int currentFirewall;
        int currentIPS;
        int currentAV;
        int currentSpam;
        int currentSpyware;
        int currentURL;

        public int CurrentFirewall
        {
            get
            {
                return currentFirewall;
            }

            set
            {
                currentFirewall = value;
            }
        }

        public int CurrentIPS
        {
            get
            {
                return currentIPS;
            }

            set
            {
                currentIPS = value;
            }
        }

        public int CurrentAV
        {
            get
            {
                return currentAV;
            }

            set
            {
                currentAV = value;
            }
        }

        public int CurrentSpam
        {
            get
            {
                return currentSpam;
            }

            set
            {
                currentSpam = value;
            }
        }

        public int CurrentSpyware
        {
            get
            {
                return currentSpyware;
            }

            set
            {
                currentSpyware = value;
            }
        }

        public int CurrentURL
        {
            get
            {
                return currentURL;
            }

            set
            {
                currentURL = value;
            }
        }
    }
}
