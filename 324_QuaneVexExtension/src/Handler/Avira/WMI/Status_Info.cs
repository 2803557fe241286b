/*
 * Reads the WMI Status_Info instance with Identifier 0 into a Status_Info object whose eight
 * status properties are integers. Each value is fetched with TryGetPropertyValue and turned into
 * an int by convert. GetStatusInfo returns null when no WMI object is found.
 */
using System;
using QuaneVex.Extension.Intern.Avira;

namespace QuaneVex.Extension.Handler.Avira.WMI
{
    public class Status_Info
    {
        public string Identifier { get; set; }
        /// <summary>
        /// Each status field holds -1 when its WMI property is missing or not a whole number, so -1
        /// cannot be told apart from a real value of -1.
        /// </summary>
        public int Guard_Status { get; set; }
        public int MailGuard_Status { get; set; }
        public int WebGuard_Status { get; set; }
        public int Firewall_Status { get; set; }
        public int Scheduler_Status { get; set; }
        public int AntiSpam_Status { get; set; }
        public int ShellExtension_Status { get; set; }
        public int AntiRootkit_Status { get; set; }

        private Status_Info()
        {
        }

        public static Status_Info GetStatusInfo()
        {
            var item = WmiHelper.GetObject(AviraWMIClass.Status_Info, "Identifier", "0");
            if (item != null)
            {
                return new Status_Info
                {
                    Identifier = item.TryGetPropertyValue("Identifier") as string,
                    Guard_Status = convert(item, "Guard_Status"),
                    MailGuard_Status = convert(item, "MailGuard_Status"),
                    WebGuard_Status = convert(item, "WebGuard_Status"),
                    Firewall_Status = convert(item, "Firewall_Status"),
                    Scheduler_Status = convert(item, "Scheduler_Status"),
                    AntiSpam_Status = convert(item, "AntiSpam_Status"),
                    ShellExtension_Status = convert(item, "ShellExtension_Status"),
                    AntiRootkit_Status = convert(item, "AntiRootkit_Status")
                };
            }
            return null;
        }

        /// <summary>
        /// Converts through text: the value's ToString result is parsed with Int32.Parse, so a
        /// boxed uint 3 gives "3" and then 3. A null value returns -1 at once. Text that does not
        /// parse, such as "on", or a number beyond Int32 range, such as 3000000000, is logged and
        /// also gives -1.
        /// </summary>
        private static int convert(System.Management.ManagementObject item, string property)
        {
            var value = item.TryGetPropertyValue(property);
            if (value != null) {
                string s = value.ToString();
                if (s != null)
                {
                    try
                    {
                        return Int32.Parse(s);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error reading Status_Info from WMI.", ex);
                    }
                }
            }
            return -1;
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
