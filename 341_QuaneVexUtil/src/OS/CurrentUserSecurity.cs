using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace QuaneVex.Util.OS;

/// <summary>
///     Helper class to determine the current windows user access rights.
///     File/Directory existence and IsReadonly-Flag
/// </summary>
[SupportedOSPlatform("windows")]
public class CurrentUserSecurity
{
    // Holds the current user's Windows-User 
    private readonly WindowsIdentity _currentUser;

    // Holds the current user's Windows-User Principal
    private readonly WindowsPrincipal _currentPrincipal;

    /// <summary>
    ///     Default constructor
    /// </summary>
    public CurrentUserSecurity()
    {
        _currentUser = WindowsIdentity.GetCurrent();
        // The principal is used for group membership checks; the identity is used for a direct
        // match on the user's SID.
        _currentPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
    }

    /// <summary>
    ///     Determines if the current directory can be accessed with the given right.
    /// </summary>
    /// <param name="directory">Full directory path</param>
    /// <param name="right">Windows filesystem right</param>
    /// <returns>Returns true if the right was given</returns>
    public bool DirHasAccess(string directory, FileSystemRights right)
    {
        // Get all inherited security information about the directory
        var ds = new DirectorySecurity(directory,
            AccessControlSections.Access | AccessControlSections.Owner |
            AccessControlSections.Group);
        // Get the rules out of the directorySecurity class
        var acl = ds.GetAccessRules(true, true, typeof(SecurityIdentifier));

        // The rules come back as SecurityIdentifier, and HasFileOrDirectoryAccess depends on that
        // type for its SID casts.
        return HasFileOrDirectoryAccess(right, acl);
    }

    /// <summary>
    ///     Determines if the current file can be accessed with the given right.
    /// </summary>
    /// <param name="file">Full filename</param>
    /// <param name="right">Windows filesystem right</param>
    /// <returns>Returns true if the right was given</returns>
    public bool HasAccess(string file, FileSystemRights right)
    {
        // Get all inherited security information about the file
        var ds = new FileSecurity(file,
            AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
        // Get the rules out of the fileSecurity class
        var acl = ds.GetAccessRules(true, true, typeof(SecurityIdentifier));

        return HasFileOrDirectoryAccess(right, acl);
    }

    /// <summary>
    ///     Helper method to determine if the current user has access to a directory or file
    /// </summary>
    /// <param name="right">Windows filesystem right</param>
    /// <param name="acl">Access Control List (all rights for the given filesystem object)</param>
    /// <returns>Returns true if the right was given</returns>
    private bool HasFileOrDirectoryAccess(FileSystemRights right, AuthorizationRuleCollection acl)
    {
        var allow = false;
        var inheritedAllow = false;
        var inheritedDeny = false;

        for (var i = 0; i < acl.Count; i++)
        {
            // A rule counts only when it contains every bit of the requested right; a rule that
            // covers only part of the right is skipped.
            var currentRule = (FileSystemAccessRule) acl[i];
            // If the current rule applies to the current user or one of his/her groups
            if (_currentUser.User.Equals(currentRule.IdentityReference) ||
                _currentPrincipal.IsInRole((SecurityIdentifier) currentRule.IdentityReference))
            {
                if (currentRule.AccessControlType.Equals(AccessControlType.Deny))
                {
                    // Example: asking for Read plus Write while a rule denies only Write does not
                    // match, so this rule does not block access.
                    if ((currentRule.FileSystemRights & right) == right)
                    {
                        // An explicit deny returns false at once, whichever rules come after it.
                        if (currentRule.IsInherited)
                            inheritedDeny = true;
                        else
                            return false;
                    }
                }
                else if (currentRule.AccessControlType.Equals(AccessControlType.Allow))
                {
                    if ((currentRule.FileSystemRights & right) == right)
                    {
                        if (currentRule.IsInherited)
                            inheritedAllow = true;
                        else
                            allow = true;
                    }
                }
            }
        }

        // This order of boolean comparison should guarantee that only user-specific settings can overwrite
        // inherited deny rules and non-inherited deny rules overwrite everything
        if (allow)
            return true;
        // An explicit allow wins over an inherited deny, an inherited deny wins over an inherited
        // allow, and with no matching allow the result is false.
        return inheritedAllow && !inheritedDeny;
    }
}
