using System.DirectoryServices.AccountManagement;

namespace QuaneVex.Utilities {
    public static class SecurityTools {
        public static bool isAdministrator(string domain, string userName) {
            return isUserMemberOf(domain, userName, "S-1-5-32-544");
        }

        private static bool isMemberOfRootGroup(GroupPrincipal groupPrincipal, GroupPrincipal rootGroupPrincipal) {
            bool isMemberOf = groupPrincipal.IsMemberOf(rootGroupPrincipal);
            bool check = false;
            foreach(GroupPrincipal subGroup in groupPrincipal.GetGroups()) {
                if(isMemberOfRootGroup(subGroup, rootGroupPrincipal)) {
                    check = true;
                }
            }
            return isMemberOf || check;
        }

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
    }
}
