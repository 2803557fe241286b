/*
 * Declares four named update stages, numbered zero to three in declaration order.
 */
namespace QuaneVex.SmartUpdates.UpdateSplash.Enums
{
  public enum UpdateStage
  {
    /// <summary>
    /// Zero, so an unassigned UpdateStage defaults to this value.
    /// </summary>
    USER_TIMEOUT,
    UPDATE_SEARCHING,
    UPDATE_RUNNING,
    START_UPDATE
  }
}
