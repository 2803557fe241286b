using System.Threading;

namespace QuaneVex.DataTypes.PowerShell {
    /// <summary>
    /// Outcome of a PowerShell script handed to the container: its queue state and its output.
    /// WaitEvent is set once the script has been processed.
    /// </summary>
    public class PSResult {
        public QueueStatus CurrentState { get; set; } = QueueStatus.NOSTATE;
        public string Result { get; set; }
        public int EstimatedWaitingTime { get; set; }
        public int TimeoutInMinutes { get; set; }
        public System.DateTime StartTime { get; set; }
        public System.DateTime EndTime { get; set; }
        public ManualResetEvent WaitEvent { get; set; } = new ManualResetEvent(false);
    }
}
