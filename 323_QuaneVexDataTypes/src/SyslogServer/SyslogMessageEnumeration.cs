namespace QuaneVex.DataTypes.SyslogServer
{
    /// <summary>
    /// The facility and severity numbers of a syslog priority (PRI = facility * 8 + severity,
    /// RFC 5424 6.2.1), as stored by 339 QuaneVex.Syslog and offered as choices by the
    /// SyslogCheckAgent (392).
    /// </summary>
    public class SyslogMessageEnumeration
    {
        public enum facility
        {
            kernel = 0,
            user = 1,
            mail = 2,
            daemon = 3,
            auth = 4,
            syslog = 5,
            lpr = 6,
            news = 7,
            uucp = 8,
            cron = 9,
            authpriv = 10,
            ftp = 11,
            ntp = 12,
            audit = 13,
            alert = 14,
            clock = 15,
            local0 = 16,
            local1 = 17,
            local2 = 18,
            local3 = 19,
            local4 = 20,
            local5 = 21,
            local6 = 22,
            local7 = 23
        }

        public enum severity
        {
            emergency = 0,
            alert = 1,
            critical = 2,
            error = 3,
            warning = 4,
            notice = 5,
            informational = 6,
            debug = 7
        }
    }
}
