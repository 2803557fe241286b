/*
 * Describes one endpoint found infected: its name, a source string, the action taken and the virus
 * items found on it. Each instance owns its own list, filled through the Viruses property.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.SymantecEndpointProtectionAgent
{
    public class InfectedEndpoint
    {
        private string name = string.Empty;
        private string source = string.Empty;
        /// <summary>
        /// With no initializer, Action holds the ActualAction zero value until it is set.
        /// </summary>
        private ActualAction action;
        /// <summary>
        /// A new empty list per instance means callers can add to Viruses at once without a null
        /// check.
        /// </summary>
        private List<VirusItem> viruses = new List<VirusItem>();

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }
        public string Source
        {
            get
            {
                return this.source;
            }
            set
            {
                this.source = value;
            }
        }

        public ActualAction Action
        {
            get
            {
                return this.action;
            }
            set
            {
                this.action = value;
            }
        }

        public List<VirusItem> Viruses
        {
            get
            {
                return this.viruses;
            }
            // The setter replaces the list reference itself, so assigning null makes later reads
            // of Viruses return null.
            set
            {
                this.viruses = value;
            }
        }
    }
}
