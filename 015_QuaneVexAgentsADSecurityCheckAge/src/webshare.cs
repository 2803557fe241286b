/*
 * Audits the local machine for access granted to the Everyone SID. It walks caller-given NTFS
 * roots and records each file or directory whose ACL has an Everyone Allow rule, whether explicit
 * or inherited. It also lists local shares through WMI and records a share only when both the
 * share DACL and the shared folder's NTFS ACL allow Everyone. FindEveryoneIssues is the single
 * entry point and fills one AuditResult. Access errors on individual paths or shares are swallowed
 * or logged at Debug level, so the result simply leaves those items out.
 */
using QuaneVex.DataTypes;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;

namespace QuaneVex.Agents.ADSecurityCheckAgent
{
    /// <summary>
    /// One entry per file or directory whose ACL has at least one Everyone Allow rule.
    /// RightsSummary joins the distinct rights strings from those rules.
    /// </summary>
    public sealed class PathIssue
    {
        public string Path { get; set; }
        public bool IsDirectory { get; set; }
        public bool InheritanceDisabled { get; set; }
        public bool EveryoneExplicitAllow { get; set; }
        public bool EveryoneInheritedAllow { get; set; }
        public string RightsSummary { get; set; }
    }

    /// <summary>
    /// Created only when the share DACL and the folder's NTFS ACL both allow Everyone, so both
    /// flags are always true in the entries produced here.
    /// </summary>
    public sealed class ShareIssue
    {
        public string ShareName { get; set; }
        public string SharePath { get; set; }

        public bool ShareHasEveryoneAllow { get; set; }
        public string ShareAccessMaskHex { get; set; }

        public bool NtfsHasEveryoneAllow { get; set; }
        public string NtfsRightsSummary { get; set; }
    }

    /// <summary>
    /// Both lists are created in the constructor and have private setters, so they are never null
    /// and callers only add to them.
    /// </summary>
    public sealed class AuditResult
    {
        public List<PathIssue> NtfsIssues { get; private set; }
        public List<ShareIssue> ShareIssues { get; private set; }

        public AuditResult()
        {
            NtfsIssues = new List<PathIssue>();
            ShareIssues = new List<ShareIssue>();
        }
    }

    sealed class EveryoneAclCheckResult
    {
        public bool ExplicitAllow;
        public bool InheritedAllow;
        public string RightsSummary;
        public bool InheritanceDisabled;
    }

    sealed class ShareAclCheckResult
    {
        public bool HasEveryoneAllow;
        public string CombinedMaskHex;
    }

    sealed class ShareInfo
    {
        public string Name;
        public string Path;
    }

    public static class EveryoneAuditor
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ADSecurityCheckAgent));
        /// <summary>
        /// Matching by SID rather than account name finds Everyone even where the group has a
        /// localized display name.
        /// </summary>
        private static readonly SecurityIdentifier SidEveryone =
 new SecurityIdentifier(WellKnownSidType.WorldSid, null);


        /// <summary>
        /// maxDepth counts directory levels below each root, and recurse false or maxDepth 0
        /// evaluates only the root itself. Share checks run whatever the roots are, including when
        /// sensitiveRoots is null.
        /// </summary>
        public static AuditResult FindEveryoneIssues(IEnumerable<string> sensitiveRoots, bool recurse, int maxDepth, bool includeFiles)
        {
            var audit = new AuditResult();

            if (sensitiveRoots != null)
            {
                foreach (var root in sensitiveRoots)
                {
                    if (string.IsNullOrWhiteSpace(root)) continue;
                    TraverseNtfs(root, recurse, maxDepth, includeFiles, audit.NtfsIssues);
                }
            }

            // Every disk share is checked on its own, and an exception for one share is logged and
            // the loop goes on to the next.
            var shares = EnumerateSharesWithPaths();
            for (int i = 0; i < shares.Count; i++)
            {
                var s = shares[i];
                try
                {
                    ShareAclCheckResult shareDacl = CheckShareDaclForEveryone(GetShareSecurityDescriptor(s.Name));

                    bool sharePathHasEveryone = false;
                    string ntfsSummaryForShare = string.Empty;

                    // A missing or inaccessible share folder leaves sharePathHasEveryone false, so
                    // no issue is recorded for that share.
                    if (!string.IsNullOrWhiteSpace(s.Path) && Directory.Exists(s.Path))
                    {
                        var di = new DirectoryInfo(s.Path);
                        var eval = HasEveryoneAllow(di.GetAccessControl(AccessControlSections.Access));
                        sharePathHasEveryone = eval.ExplicitAllow || eval.InheritedAllow;
                        ntfsSummaryForShare = eval.RightsSummary;
                    }

                    if (shareDacl.HasEveryoneAllow && sharePathHasEveryone)
                    {
                        var si = new ShareIssue();
                        si.ShareName = s.Name;
                        si.SharePath = s.Path;

                        si.ShareHasEveryoneAllow = true;
                        si.ShareAccessMaskHex = shareDacl.CombinedMaskHex;

                        si.NtfsHasEveryoneAllow = true;
                        si.NtfsRightsSummary = ntfsSummaryForShare;

                        audit.ShareIssues.Add(si);
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("Exception on getting SECDscr on path", ex);
                }
            }

            return audit;
        }

        /// <summary>
        /// For example, with maxDepth 1 and includeFiles true, the root and its direct
        /// subdirectories are evaluated, but each subdirectory returns at the depth guard before
        /// its files are read, so only the root's files are checked. Files are evaluated only in
        /// directories above the depth limit.
        /// </summary>
        private static void TraverseNtfs(string startPath, bool recurse, int maxDepth, bool includeFiles, List<PathIssue> collector)
        {
            try
            {
                if (Directory.Exists(startPath))
                {
                    EvaluateOnePath(startPath, true, collector);

                    // This return comes before the file loop, so a non-recursive call never
                    // evaluates the files inside the start directory.
                    if (!recurse || maxDepth <= 0) return;

                    var dirs = SafeEnumerateDirectories(startPath);
                    for (int i = 0; i < dirs.Count; i++)
                    {
                        var p = dirs[i];
                        try
                        {
                            var di = new DirectoryInfo(p);
                            // Skipping reparse points keeps junctions and symlinks from causing
                            // loops or leaving the tree. If reading the attributes throws, the
                            // empty catch lets the directory be traversed anyway.
                            if (di.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                        }
                        catch { }
                        // Subdirectories recurse with recurse forced to true and the depth reduced
                        // by one.
                        TraverseNtfs(p, true, maxDepth - 1, includeFiles, collector);
                    }

                    if (includeFiles)
                    {
                        var files = SafeEnumerateFiles(startPath);
                        for (int i = 0; i < files.Count; i++)
                            EvaluateOnePath(files[i], false, collector);
                    }
                }
                else if (File.Exists(startPath))
                {
                    EvaluateOnePath(startPath, false, collector);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds an entry only when Everyone has an Allow rule. Any error, such as access denied on
        /// reading the ACL, drops the path silently.
        /// </summary>
        private static void EvaluateOnePath(string path, bool isDirectory, List<PathIssue> collector)
        {
            try
            {
                FileSystemSecurity sec;
                if (isDirectory)
                {
                    var di = new DirectoryInfo(path);
                    sec = di.GetAccessControl(AccessControlSections.Access);
                }
                else
                {
                    var fi = new FileInfo(path);
                    sec = fi.GetAccessControl(AccessControlSections.Access);
                }

                EveryoneAclCheckResult eval = HasEveryoneAllow(sec);
                if (eval.ExplicitAllow || eval.InheritedAllow)
                {
                    var z = new PathIssue();

                    z.Path = path;
                    z.IsDirectory = isDirectory;
                    z.InheritanceDisabled = eval.InheritanceDisabled;
                    z.EveryoneExplicitAllow = eval.ExplicitAllow;
                    z.EveryoneInheritedAllow = eval.InheritedAllow;
                    z.RightsSummary = eval.RightsSummary;

                    collector.Add(z);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// InheritanceDisabled reflects whether the ACL is protected from inheritance, and it is
        /// recorded even when Everyone has no rule.
        /// </summary>
        private static EveryoneAclCheckResult HasEveryoneAllow(FileSystemSecurity sec)
        {
            var result = new EveryoneAclCheckResult();
            result.ExplicitAllow = false;
            result.InheritedAllow = false;
            result.RightsSummary = string.Empty;
            result.InheritanceDisabled = sec.AreAccessRulesProtected;

            // Rules are returned as SecurityIdentifier objects, which the comparison with
            // SidEveryone needs, and they include both explicit and inherited entries.
            AuthorizationRuleCollection rules = sec.GetAccessRules(true, true, typeof(SecurityIdentifier));
            // Identical summaries from several rules (say one explicit and one inherited
            // ReadExecute+Read) appear only once. Their order in the joined string follows HashSet
            // enumeration.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (AuthorizationRule ar in rules)
            {
                var far = ar as FileSystemAccessRule;
                if (far == null) continue;

                var sid = far.IdentityReference as SecurityIdentifier;
                // Deny rules for Everyone are ignored and do not cancel an Allow.
                if (SidEveryone.Equals(sid) && far.AccessControlType == AccessControlType.Allow)
                {
                    if (far.IsInherited) result.InheritedAllow = true; else result.ExplicitAllow = true;

                    var summary = CompactRightsString(far.FileSystemRights);
                    if (!string.IsNullOrEmpty(summary)) seen.Add(summary);
                }
            }

            if (seen.Count > 0)
            {
                string[] items = seen.ToArray();
                result.RightsSummary = string.Join(", ", items);
            }

            return result;
        }

        /// <summary>
        /// The composite rights overlap, so Modify yields "Modify+ReadExecute+Write+Read",
        /// ReadAndExecute yields "ReadExecute+Read", and FullControl alone stops the checks.
        /// </summary>
        private static string CompactRightsString(FileSystemRights fr)
        {
            var parts = new List<string>();

            string combined = string.Empty;

            if ((fr & FileSystemRights.FullControl) == FileSystemRights.FullControl) { parts.Add("FullControl"); }
            else
            {
                if ((fr & FileSystemRights.Modify) == FileSystemRights.Modify) parts.Add("Modify");
                if ((fr & FileSystemRights.ReadAndExecute) == FileSystemRights.ReadAndExecute) parts.Add("ReadExecute");
                if ((fr & FileSystemRights.Write) == FileSystemRights.Write) parts.Add("Write");
                if ((fr & FileSystemRights.Read) == FileSystemRights.Read) parts.Add("Read");
            }
            // Masks that contain none of the composites, such as ReadData alone, fall back to the
            // enum's own ToString text.
            if (parts.Count == 0) 
            {
                combined = fr.ToString();
            }
            else
            {
                var arr = parts.ToArray();
                combined = string.Join("+", arr);
            }
           

            return combined;
        }

        
        /// <summary>
        /// Enumeration is lazy, so building the list inside the try catches errors raised partway
        /// through. Any failure returns an empty list, with no partial results.
        /// </summary>
        private static List<string> SafeEnumerateDirectories(string path)
        {
            try { return new List<string>(Directory.EnumerateDirectories(path)); }
            catch { return new List<string>(); }
        }

        private static List<string> SafeEnumerateFiles(string path)
        {
            try { return new List<string>(Directory.EnumerateFiles(path)); }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Lists local shares through WMI, keeping only those with a name and a path. An exception
        /// stops the scan but keeps the shares already added.
        /// </summary>
        private static List<ShareInfo> EnumerateSharesWithPaths()
        {
            var list = new List<ShareInfo>();
            ManagementObjectSearcher searcher = null;
            try
            {
                using (searcher = new ManagementObjectSearcher("SELECT Name, Path, Type FROM Win32_Share"))
                    foreach (ManagementObject mo in searcher.Get())
                        using (mo)
                        {
                            uint type = Convert.ToUInt32(mo["Type"]);
                            // Only Type 0 shares are kept, and every other share type is skipped.
                            if (type != 0U) continue;

                            var s = new ShareInfo();
                            s.Name = Convert.ToString(mo["Name"]);
                            s.Path = Convert.ToString(mo["Path"]);

                            if (!string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.Path)) list.Add(s);
                        }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Returns the share's Descriptor object from WMI, or null if the lookup or the method call
        /// fails.
        /// </summary>
        private static ManagementBaseObject GetShareSecurityDescriptor(string shareName)
        {
            ManagementBaseObject descriptor = null;
            
            try
            {
                // Backslashes and single quotes are escaped for the quoted WMI key, so a share
                // named a'b becomes Name='a\'b'.
                string escName = shareName.Replace("\\", "\\\\").Replace("'", "\\'");
                var mp = new ManagementPath("Win32_LogicalShareSecuritySetting.Name='" + escName + "'");
                var share = new ManagementObject(mp);

                ManagementBaseObject outParams = share.InvokeMethod("GetSecurityDescriptor", null, null);
                if (outParams != null) descriptor = (ManagementBaseObject)outParams["Descriptor"];
            }
            catch (Exception)
            {
                log4.Debug("Failed to get SecurityDescriptor for " + shareName);
            }
            return descriptor;
        }

        /// <summary>
        /// A null descriptor or an empty DACL gives HasEveryoneAllow false with an empty mask.
        /// </summary>
        private static ShareAclCheckResult CheckShareDaclForEveryone(ManagementBaseObject secDescriptor)
        {
            var r = new ShareAclCheckResult();
            r.HasEveryoneAllow = false;
            r.CombinedMaskHex = string.Empty;

            if (secDescriptor == null) return r;

            var daclObj = secDescriptor["DACL"] as ManagementBaseObject[];
            if (daclObj == null || daclObj.Length == 0) return r;

            int combined = 0;

            for (int i = 0; i < daclObj.Length; i++)
            {
                ManagementBaseObject ace = daclObj[i];
                
                if (ace == null) continue;

                object typeObj = ace["AceType"];
                int aceType = typeObj != null ? Convert.ToInt32(typeObj) : 0;
                // Only ACEs with AceType 0 are counted. A missing AceType is read as 0.
                if (aceType != 0) continue;

                ManagementBaseObject trustee = ace["Trustee"] as ManagementBaseObject;
                
                if (trustee == null) continue;

                byte[] sidBytes = trustee["SID"] as byte[];
                if (sidBytes == null) continue;

                SecurityIdentifier sid;

                // A malformed SID byte array makes the constructor throw, and that ACE is skipped.
                try { sid = new SecurityIdentifier(sidBytes, 0); }
                catch { continue; }

                if (!SidEveryone.Equals(sid)) continue;

                int mask = 0;
                object maskObj = ace["AccessMask"];
                
                // Convert.ToInt32 throws on a mask above int.MaxValue. FindEveryoneIssues catches
                // that and skips the whole share.
                if (maskObj != null) mask = Convert.ToInt32(maskObj);

                combined |= mask;
                r.HasEveryoneAllow = true;
            }

            // Masks from all Everyone ACEs are ORed, so 0x5 and 0x3 give "0x7", with no zero
            // padding.
            if (r.HasEveryoneAllow) r.CombinedMaskHex = "0x" + combined.ToString("X");
           
            return r;
        }
    }


}
