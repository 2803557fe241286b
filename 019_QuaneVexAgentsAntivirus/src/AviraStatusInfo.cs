/*
 * Reads the state of each Avira module from the WMI Status_Info instance whose Identifier is "0",
 * all in the constructor. For each of nine modules it checks that the status property exists,
 * parses its value as an unsigned 16-bit number and casts that to AviraServiceStates. A value that
 * fails to parse gives InternalError, and a missing property gives NotMentioned. AllModules then
 * repackages the nine stored states as named AviraService pairs for callers that want to iterate
 * over them.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace QuaneVex.Agents.Antivirus
{
    public class AviraStatusInfo
    {
        public AviraServiceStates Guard
        {
            get;
            private set;
        }
        public AviraServiceStates MailGuard
        {
            get;
            private set;
        }
        public AviraServiceStates WebGuard
        {
            get;
            private set;
        }
        public AviraServiceStates Firewall
        {
            get;
            private set;
        }
        public AviraServiceStates Scheduler
        {
            get;
            private set;
        }
        public AviraServiceStates AntiSpam
        {
            get;
            private set;
        }
        public AviraServiceStates ProActiv
        {
            get;
            private set;
        }
        public AviraServiceStates ShellExtension
        {
            get;
            private set;
        }
        public AviraServiceStates AntiRootkit
        {
            get;
            private set;
        }

        /// <summary>
        /// The names and order here are fixed text, separate from the property names read in the
        /// constructor, so adding a module means updating both places by hand.
        /// </summary>
        public List<AviraService> AllModules
        {
            get
            {
                // A new list is built on every read, so a caller can add, remove or reorder
                // entries without affecting this object or later reads.
                return new List<AviraService>()
                {
                    new AviraService("Guard", this.Guard),
                    new AviraService("MailGuard", this.MailGuard),
                    new AviraService("WebGuard", this.WebGuard),
                    new AviraService("Firewall", this.Firewall),
                    new AviraService("Scheduler", this.Scheduler),
                    new AviraService("AntiSpam", this.AntiSpam),
                    new AviraService("ProActiv", this.ProActiv),
                    new AviraService("ShellExtension", this.ShellExtension),
                    new AviraService("AntiRootkit", this.AntiRootkit)
                };
            }
        }

        public AviraStatusInfo(ManagementScope oMs)
        {
            ManagementPath oMp = new ManagementPath("Status_Info.Identifier=\"0\"");
            // Each property read below is first checked with PropertyExisits, so an absent status
            // property yields NotMentioned rather than an indexer lookup on a name the instance
            // lacks.
            ManagementObject oMo = new ManagementObject(oMs, oMp, new ObjectGetOptions());

            // Shared by all nine parses; it is only read after a successful TryParse, which has
            // just written it, so no value carries over from one module to the next.
            UInt16 value;

            if (this.PropertyExisits(oMo, "Guard_Status"))
            {
                // A present property with a null value converts to empty text and falls to
                // InternalError.
                if (UInt16.TryParse(Convert.ToString(oMo.Properties["Guard_Status"].Value), out value))
                {
                    // Enum.ToObject accepts any number, so a status of 9 is kept as an unnamed
                    // value 9, and a status of 7 reads as NotMentioned even though the property
                    // exists.
                    Guard = (AviraServiceStates)Enum.ToObject(typeof(AviraServiceStates), value);
                }
                else
                {
                    // Reached for text that is not a whole number from 0 to 65535, such as "-1",
                    // "70000" or "abc".
                    Guard = AviraServiceStates.InternalError;
                }
            }
            else
            {
                // Marks a property that is absent from the instance, as distinct from one that is
                // present with an unparsable value.
                Guard = AviraServiceStates.NotMentioned;
            }

            // This block and each one below repeat the Guard mapping, changing only the property
            // name and the target property.
            if (this.PropertyExisits(oMo, "MailGuard_Status"))
            {
                if (UInt16.TryParse(Convert.ToString(oMo.Properties["MailGuard_Status"].Value), out value))
                {
                    MailGuard = (AviraServiceStates)Enum.ToObject(typeof(AviraServiceStates), value);
                }
                else
                {
                    MailGuard = AviraServiceStates.InternalError;
                }
            }
            else
            {
                MailGuard = AviraServiceStates.NotMentioned;
            }

            if (this.PropertyExisits(oMo, "WebGuard_Status"))
            {
                if (UInt16.TryParse(Convert.ToString(oMo.Properties["WebGuard_Status"].Value), out value))
                {
                    WebGuard = (AviraServiceStates)Enum.ToObject(typeof(AviraServiceStates), value);
                }
                else
                {
                    WebGuard = AviraServiceStates.InternalError;
                }
            }
            else
            {
                WebGuard = AviraServiceStates.NotMentioned;
            }

            if (this.PropertyExisits(oMo, "Firewall_Status"))
            {
                if (UInt16.TryParse(Convert.ToString(oMo.Properties["Firewall_Status"].Value), out value))
                {
                    Firewall = (AviraServiceStates)Enum.ToObject(typeof(AviraServiceStates), value);
                }
                else
                {
                    Firewall = AviraServiceStates.InternalError;
                }
            }
            else
            {
                // Every module is assigned on every branch, so Error appears only when WMI
                // actually reports 0 and never as an unset default.
                Firewall = AviraServiceStates.NotMentioned;
            }

            if (this.PropertyExisits(oMo, "Scheduler_Status"))
            {
                if (UInt16.TryParse(Convert.ToString(oMo.Properties["Scheduler_Status"].Value), out value))
                {
                    Scheduler = (AviraServiceStates)Enum.ToObject(typeof(AviraServiceStates), value);
                }
                else
                {
                    Scheduler = AviraServiceStates.InternalError;
                }
            }
            else
            {
                Scheduler = AviraServiceStates.NotMentioned;
            }

            if (this.PropertyExisits(oMo, "AntiSpam_Status"))
            {
                if (UInt16.TryParse(Convert.ToString(oMo.Properties["AntiSpam_Status"].Value), out value))
                {
                    AntiSpam = (AviraServiceStates)Enum.ToObject(typeof(AviraServiceStates), value);
                }
                else
                {
                    AntiSpam = AviraServiceStates.InternalError;
                }
            }
            else
            {
                AntiSpam = AviraServiceStates.NotMentioned;
            }

            if (this.PropertyExisits(oMo, "ProActiv_Status"))
            {
                if (UInt16.TryParse(Convert.ToString(oMo.Properties["ProActiv_Status"].Value), out value))
                {
                    ProActiv = (AviraServiceStates)Enum.ToObject(typeof(AviraServiceStates), value);
                }
                else
                {
                    ProActiv = AviraServiceStates.InternalError;
                }
            }
            else
            {
                ProActiv = AviraServiceStates.NotMentioned;
            }

            if (this.PropertyExisits(oMo, "ShellExtension_Status"))
            {
                if (UInt16.TryParse(Convert.ToString(oMo.Properties["ShellExtension_Status"].Value), out value))
                {
                    ShellExtension = (AviraServiceStates)Enum.ToObject(typeof(AviraServiceStates), value);
                }
                else
                {
                    ShellExtension = AviraServiceStates.InternalError;
                }
            }
            else
            {
                ShellExtension = AviraServiceStates.NotMentioned;
            }

            // AntiRootkit is the last of the nine modules, matching the last entry in AllModules.
            if (this.PropertyExisits(oMo, "AntiRootkit_Status"))
            {
                if (UInt16.TryParse(Convert.ToString(oMo.Properties["AntiRootkit_Status"].Value), out value))
                {
                    AntiRootkit = (AviraServiceStates)Enum.ToObject(typeof(AviraServiceStates), value);
                }
                else
                {
                    AntiRootkit = AviraServiceStates.InternalError;
                }
            }
            else
            {
                AntiRootkit = AviraServiceStates.NotMentioned;
            }
        }

        /// <summary>
        /// Scans the whole property collection, comparing names with ordinal, case-sensitive
        /// equality, so "guard_status" would not match "Guard_Status".
        /// </summary>
        private bool PropertyExisits(ManagementObject oMO, string propertyName)
        {
            foreach (PropertyData oProp in oMO.Properties)
            {
                if (oProp.Name == propertyName)
                    return true;
            }

            // No property had the exact name, and the caller records NotMentioned for that module.
            return false;
        }
    }
}
