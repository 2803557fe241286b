/*
 * Mutable pair of a customer number and a secret key. In a default instance both strings are null.
 */
namespace ErrorReportV2.Logic.SEConfig
{
  public struct CCCredentials
  {
    public string CustomerNumber;
    public string SecretKey;
  }
}
