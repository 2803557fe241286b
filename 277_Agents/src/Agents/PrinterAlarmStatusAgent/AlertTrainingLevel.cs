// http://oidview.com/mibs/2699/Printer-MIB.html

namespace Agents.PrinterAlarmStatusAgent
{
    /// <summary>
    /// Training level needed to fix a printer alert (column 3 of the alert table)
    /// https://tools.ietf.org/html/rfc3805#section-4.1.1
    /// </summary>
    public enum AlertTrainingLevel
    {
        Other = 1,                                    // index 3, PrtAlertTrainingLevel == other(1)
        Unknown = 2,                                  // index 3, PrtAlertTrainingLevel == unknown(2)
        Untrained = 3,                                // index 3, PrtAlertTrainingLevel == untrained(3)
        Trained = 4,                                  // index 3, PrtAlertTrainingLevel == trained(4)
        warning = Trained,                            // 259's name: 4 is also PrtAlertSeverityLevel warning(4); ToString() gives Trained
        FieldService = 5,                             // index 3, PrtAlertTrainingLevel == fieldService(5)
        Manufacturer = 6,                             // index 3, PrtAlertTrainingLevel == manufacturer(6)
    }
}
