namespace QuaneVex.Agents.Helpers.Windows.ProcessInfo {
    public enum ProcessSort {
        CpuUsage = CPU, // name the CPU agent uses; before CPU so ToString() gives CPU
        /// <summary>
        /// Starts at 1, so RAM is 2 and None is 3, and default(ProcessSort) matches no name.
        /// </summary>
        CPU = 1, RAM, None
    }
}
