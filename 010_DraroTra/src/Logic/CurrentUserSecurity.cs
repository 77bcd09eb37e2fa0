using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DraroTra.Logic
{
    /// <summary>
    /// Evaluates file and directory ACLs for the process identity. That identity is captured once,
    /// when the object is constructed.
    /// </summary>
    public class CurrentUserSecurity
    {
        WindowsIdentity _currentUser;
        WindowsPrincipal _currentPrincipal;
        public CurrentUserSecurity()
        {
            _currentUser = WindowsIdentity.GetCurrent();
            _currentPrincipal = new WindowsPrincipal(_currentUser);
        }

        /// <summary>
        /// Both explicit and inherited rules are read, with identities as SIDs so they can be
        /// compared with the user and group SIDs.
        /// </summary>
        public bool HasAccess(DirectoryInfo directory, FileSystemRights right)
        {
            // Get the collection of authorization rules that apply to the directory.
            AuthorizationRuleCollection acl = directory.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
            return HasFileOrDirectoryAccess(right, acl);
        }

        public bool HasAccess(FileInfo file, FileSystemRights right)
        {
            // Get the collection of authorization rules that apply to the file.
            AuthorizationRuleCollection acl = file.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
            return HasFileOrDirectoryAccess(right, acl);
        }

        /// <summary>
        /// Precedence: explicit deny, then explicit allow, then inherited deny, then inherited
        /// allow. If no rule matches, the result is false. A rule applies to the user directly or
        /// to any group the user is in.
        /// </summary>
        private bool HasFileOrDirectoryAccess(FileSystemRights right, AuthorizationRuleCollection acl)
        {
            bool allow = false;
            bool inheritedAllow = false;
            bool inheritedDeny = false;

            for (int i = 0; i < acl.Count; i++)
            {
                var currentRule = (FileSystemAccessRule)acl[i];
                // If the current rule applies to the current user.
                if (_currentUser.User.Equals(currentRule.IdentityReference) ||
                    _currentPrincipal.IsInRole((SecurityIdentifier)currentRule.IdentityReference))
                {

                    if (currentRule.AccessControlType.Equals(AccessControlType.Deny))
                    {
                        // A deny rule counts if it covers any requested bit. For example, a
                        // request for Read|Write is matched by a deny on Write alone.
                        if ((currentRule.FileSystemRights & right) != 0)
                        {
                            if (currentRule.IsInherited)
                            {
                                inheritedDeny = true;
                            }
                            else
                            { // Non inherited "deny" takes overall precedence.
                                return false;
                            }
                        }
                    }
                    else if (currentRule.AccessControlType.Equals(AccessControlType.Allow))
                    {
                        if ((currentRule.FileSystemRights & right) == right)
                        {
                            if (currentRule.IsInherited)
                            {
                                inheritedAllow = true;
                            }
                            else
                            {
                                allow = true;
                            }
                        }
                    }
                }
            }

            if (allow)
            { // Non inherited allow takes precedence over inherited rules.
                return true;
            }
            // An inherited allow grants access only if no inherited deny matched.
            return inheritedAllow && !inheritedDeny;
        }
    }
}
