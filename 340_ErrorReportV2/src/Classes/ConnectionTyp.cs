/*
 * Outcome codes for a working connection, no connection, or no tickets.
 */
namespace ErrorReportV2.Classes
{
  public enum ConnectionTyp
  {
    OK,
    NoConnection,
    NoTickets,
  }
}
