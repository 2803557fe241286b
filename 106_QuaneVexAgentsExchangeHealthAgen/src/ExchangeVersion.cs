/*
 * Lists Exchange server generations, plus two values that name no version.
 */
namespace QuaneVex.Agents.ExchangeHealthAgent {
  public enum ExchangeVersion {
    Exchange2003,
    Exchange2007,
    Exchange2010,
    Exchange2013,
    NoVersionFound,
    No_Information
  }

}
