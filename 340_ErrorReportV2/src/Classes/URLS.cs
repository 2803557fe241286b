/*
 * Host names for the push, configuration and queue servers, held as compile-time constants.
 */
namespace ErrorReportV2.Classes
{
  public static class URLS
  {
    public const string PUSH_SERVER = "push.sysmon.example";
    public const string CONFIG_SERVER = "config.sysmon.example";
    public const string QUEUE_SERVER = "queue.sysmon.example";
  }
}
