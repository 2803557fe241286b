using System.Text;

namespace QuaneVex.RemoteManagement.DataProvider.process
{
    internal class ProcessPayload
    {
        public string Name { get; set; }
        public uint ProcessId { get; set; }
        public uint CreatingProcessId { get; set; }
        public uint HandleCount { get; set; }
        public uint ThreadCount { get; set; }
        public ulong ElapsedSeconds { get; set; }
        public string ExecutablePath { get; set; }
        public double CPUUsage { get; set; }
        public ulong RAMUsage { get; set; }
        public string ProcessOwner { get; set; }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("{0}: {1}; ", nameof(Name), Name);
            builder.AppendFormat("{0}: {1}; ", nameof(ProcessId), ProcessId);
            builder.AppendFormat("{0}: {1}; ", nameof(CreatingProcessId), CreatingProcessId);
            builder.AppendFormat("{0}: {1}; ", nameof(HandleCount), HandleCount);
            builder.AppendFormat("{0}: {1}; ", nameof(ThreadCount), ThreadCount);
            builder.AppendFormat("{0}: {1}; ", nameof(ElapsedSeconds), ElapsedSeconds);
            builder.AppendFormat("{0}: {1}; ", nameof(ProcessOwner), ProcessOwner);
            return builder.ToString();
        }
    }
}
