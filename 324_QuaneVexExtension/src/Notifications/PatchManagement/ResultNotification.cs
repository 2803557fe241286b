namespace QuaneVex.Extension.Notifications.PatchManagement
{
    /// <summary>
    /// The outcome of a patch job (welraTo exit code and message).
    /// </summary>
    public class ResultNotification : Notification
    {
        public string JobId { get; set; }
        public string Command { get; set; }
        public int ResultCode { get; set; }
        public string ResultMessage { get; set; }

        public override string ToString() => string.Format("{0} job {1}: {2} ({3})", Command, JobId, ResultMessage, ResultCode);
    }
}
