/*
 * Checks accounts and secures data on this machine: recursive group membership including the
 * administrators, password validation, DPAPI protection of secrets, and locking a folder down to
 * SYSTEM and the administrators. Each account check opens a PrincipalContext for the domain when
 * isActiveDirectory reports a joined machine, and for the local account store otherwise.
 * Membership is resolved upward: the user's direct membership is tested first, then each of the
 * user's groups is walked through its own groups. A set of visited SIDs stops cycles within each
 * walk.
 */
using System.Linq;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;

namespace QuaneVex.Utilities {
    public static class SecurityTools {
        public static bool isAdministrator(string domain, string userName) {
            // S-1-5-32-544 is the well-known SID of the built-in Administrators group, so the
            // lookup does not depend on a localized group name.
            return isUserMemberOf(domain, userName, "S-1-5-32-544");
        }

        private static bool isMemberOfRootGroup(GroupPrincipal groupPrincipal, GroupPrincipal rootGroupPrincipal) {
            return isMemberOfRootGroup(groupPrincipal, rootGroupPrincipal, new HashSet<string>());
        }

        /// <summary>
        /// A depth-first walk up the group graph. A group whose SID was already visited returns
        /// false at once, which stops cycles and repeated work; groups without a SID are not
        /// tracked. The loop keeps going after a hit, so every reachable group is visited.
        /// </summary>
        private static bool isMemberOfRootGroup(GroupPrincipal groupPrincipal, GroupPrincipal rootGroupPrincipal, HashSet<string> visited) {
            if(groupPrincipal.Sid != null && !visited.Add(groupPrincipal.Sid.Value)) {
                return false;
            }
            bool isMemberOf = groupPrincipal.IsMemberOf(rootGroupPrincipal);
            bool check = false;
            foreach(GroupPrincipal subGroup in groupPrincipal.GetGroups()) {
                if(isMemberOfRootGroup(subGroup, rootGroupPrincipal, visited)) {
                    check = true;
                }
            }
            return isMemberOf || check;
        }

        /// <summary>
        /// Each direct group of the user starts its own walk with a fresh visited set. A group
        /// reachable from two of the user's groups is therefore checked once per starting group.
        /// </summary>
        private static bool isMemberOfRootGroup(UserPrincipal userPrincipal, GroupPrincipal rootGroupPrincipal) {
            bool isMemberOf = userPrincipal.IsMemberOf(rootGroupPrincipal);
            bool check = false;
            foreach(GroupPrincipal subGroup in userPrincipal.GetGroups()) {
                if(isMemberOfRootGroup(subGroup, rootGroupPrincipal)) {
                    check = true;
                }
            }
            return isMemberOf || check;
        }

        /// <summary>
        /// Returns false when either the group or the user cannot be found. The group is looked up
        /// by any identity that FindByIdentity accepts, such as a SID string or a name.
        /// </summary>
        public static bool isUserMemberOf(string domain, string userName, string groupName) {
            using(PrincipalContext pc = getContext(domain)) {
                using(GroupPrincipal ntAuthGroupPrincipal = GroupPrincipal.FindByIdentity(pc, groupName)) {
                    using(UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(pc, userName)) {
                        if(ntAuthGroupPrincipal == null || userPrincipal == null) {
                            return false;
                        } else {
                            return isMemberOfRootGroup(userPrincipal, ntAuthGroupPrincipal);
                        }
                    }
                }
            }
        }

        public static bool validateCredentials(string domain, string userName, string password) {
            using(PrincipalContext pc = getContext(domain)) {
                // Negotiate lets the context choose Kerberos or NTLM. The result is true only for
                // a valid user name and password pair in the chosen context.
                return pc.ValidateCredentials(userName, password, ContextOptions.Negotiate);
            }
        }

        private static PrincipalContext getContext(string domain) {
            if(NetworkTools.isActiveDirectory()) {
                return new PrincipalContext(ContextType.Domain);
            } else {
                return new PrincipalContext(ContextType.Machine);
            }
        }
    
        /// <summary>
        /// Encrypts a secret for this machine only (DPAPI, machine scope) and returns it as Base64.
        /// </summary>
        public static string protectSecret(string secret) {
            byte[] data = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(secret), null,
                System.Security.Cryptography.DataProtectionScope.LocalMachine);
            return System.Convert.ToBase64String(data);
        }

        /// <summary>
        /// Creates the folder and gives access to SYSTEM and the administrators only, inheritance removed.
        /// Returns true when the permissions had to be changed, false when they were already so
        /// (callers log it: 060 ClientContainerService, 212 MasterServerService, 332 ActionHandler).
        /// </summary>
        public static bool EnsureDirectoryLockedDownToAdminsOnly(string path) {
            // CreateDirectory also returns the info for a folder that already exists, so the check
            // below runs on new and existing folders alike.
            var info = System.IO.Directory.CreateDirectory(path);
            var adminSids = new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid, System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid };
            var current = info.GetAccessControl();
            // Reads both explicit and inherited rules as SIDs, so the check sees the whole list
            // and not only explicit entries.
            var rules = current.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier))
                .Cast<System.Security.AccessControl.FileSystemAccessRule>().ToList();
            // The folder counts as locked down only if inheritance is blocked, every rule allows
            // full control to SYSTEM or the administrators, and both of them have at least one
            // rule. A deny rule, any other account or a missing admin entry forces a rewrite.
            bool lockedDown = current.AreAccessRulesProtected
                && rules.All(r => r.AccessControlType == System.Security.AccessControl.AccessControlType.Allow
                    && adminSids.Any(sid => ((System.Security.Principal.SecurityIdentifier)r.IdentityReference).IsWellKnown(sid))
                    && (r.FileSystemRights & System.Security.AccessControl.FileSystemRights.FullControl) == System.Security.AccessControl.FileSystemRights.FullControl)
                && adminSids.All(sid => rules.Any(r => ((System.Security.Principal.SecurityIdentifier)r.IdentityReference).IsWellKnown(sid)));
            if (lockedDown) {
                return false;
            }
            // A fresh DirectorySecurity replaces the whole access list rather than editing it, so
            // every earlier rule is dropped.
            var security = new System.Security.AccessControl.DirectorySecurity();
            // true blocks inheritance from the parent, and false discards the inherited rules
            // instead of copying them as explicit ones.
            security.SetAccessRuleProtection(true, false);
            // These rules flow down to subfolders and files inside the folder.
            var inherit = System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
            foreach (var sid in adminSids) {
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(sid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl, inherit, System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            }
            info.SetAccessControl(security);
            return true;
        }
    }
}
