/*
 * Result of checking a code: verified, wrong, expired, or an API failure.
 */
namespace ErrorReportV2.Classes
{
  public enum VerifyCodeReturnTyp
  {
    VERIFIED,
    WRONG_CODE,
    EXPIRED_CODE,
    API_Error,
  }
}
