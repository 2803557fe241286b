namespace ErrorReportV2.Classes.LiveLogViewer
{
  /// <summary>
  /// Log severity levels, ordered from None up to Critical.
  /// </summary>
  public enum ErrorLevel
  {
    None,
    Trace,
    Debug,
    Info,
    Warning,
    Error,
    Critical,
    // No level on the line: ErrorLevelDisplayConverter shows "-".
    NULL,
  }
}
