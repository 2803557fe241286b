/*
 * Holds one quota's values and decides when the object is built whether usage has reached the
 * alert threshold. The constructor copies the values, derives the whole-number percentage and sets
 * quotaExceeded from it, and ToString lists every field as labelled lines.
 */
using System.Text;

namespace QuaneVex.Agents.WindowsQuotaAgent
{
    public class Quota
    {
        public string description;
        public bool disable;
        public string path;
        public ulong peakUsage;
        public ulong size;
        public bool isSoftlimit;
        public ulong usage;
        public bool quotaExceeded;
        public int percentage;

        public Quota(string descr, bool disabled, string path, ulong peakUsage,
            ulong size, ulong usage, bool isSoftLimit, int maxPerc)
        {
            this.description = descr;
            this.disable = disabled;
            this.path = path;
            this.peakUsage = peakUsage;
            this.size = size;
            this.isSoftlimit = isSoftLimit;
            this.usage = usage;

            // The percentage is truncated, not rounded. For example, usage 949 of size 1000 gives
            // 94.9, stored as 94, while 950 gives exactly 95.
            this.percentage = (int)((double)(this.usage * 100) / (double)this.size);
            // The threshold counts as reached when the percentage equals it, so 95 with maxPerc 95
            // marks the quota as exceeded.
            if (this.percentage >= maxPerc)
                this.quotaExceeded = true;
            else
                this.quotaExceeded = false;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.AppendLine("Description: " + description);
            sb.AppendLine("Path       : " + path);
            sb.AppendLine("Usage      : " + usage);
            sb.AppendLine("PeakUsage  : " + peakUsage);
            sb.AppendLine("Max Size   : " + size);
            sb.AppendLine("isSoftlimit: " + isSoftlimit);
            sb.AppendLine("isDisabled : " + disable);
            sb.AppendLine("isExceeded : " + quotaExceeded);
            sb.AppendLine("percentage : " + percentage);

            return sb.ToString();
        }
    }
}
