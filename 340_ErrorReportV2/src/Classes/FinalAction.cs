/*
 * Six actions, from doing nothing to closing, sleep, shutdown, restart or logout.
 */
namespace ErrorReportV2.Classes
{
  public enum FinalAction
  {
    Nothing,
    CloseToolkit,
    Sleep,
    Shutdown,
    Restart,
    Logout
  }
}
