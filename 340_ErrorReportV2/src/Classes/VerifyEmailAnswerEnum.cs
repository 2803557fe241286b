/*
 * Email verification result codes. OK is first, so it is the default value 0.
 */
namespace ErrorReportV2.Classes
{
  public enum VerifyEmailAnswerEnum
  {
    OK,
    INVALID_EMAIL,
    INVALID_CODE,
    INVALID_ID,
    CODE_ALREADY_SEND,
    API_ERROR,
    IDENTICAL_EMAILS,
    TICKETS_NOT_MATCHING_EMAIL
  }
}
