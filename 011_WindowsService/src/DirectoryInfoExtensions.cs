using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WindowsService
{
    /// <summary>
    /// Extension methods that decide read or write access to a directory for the identity running
    /// the process, by walking the directory's ACL rules.
    /// </summary>
    public static class DirectoryInfoExtensions
    {
        // https://stackoverflow.com/a/48169635
        public static bool IsReadable(this DirectoryInfo di)
        {
            AuthorizationRuleCollection acl;
            WindowsIdentity currentUser;

            // We can not get the permissions if UAC is active, but the directory can still be readable
            // (recognize by the UnauthorizedAccessException)
            try
            {
                // Rules include both explicit and inherited entries and are keyed by
                // SecurityIdentifier, so each identity compares as a SID string rather than an
                // account name.
                acl = di.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
                currentUser = WindowsIdentity.GetCurrent();
            }
            // No access at all
            catch (UnauthorizedAccessException)
            {
                // If the ACL itself cannot be read, the directory is reported as not readable,
                // even though a read might still succeed.
                return false;
            }
            // Mono has no ACLs to read (GetAccessControl throws): no rule denies the read.
            catch (PlatformNotSupportedException)
            {
                return true;
            }

            bool isAllow = false;

            // Get the SID of the user, because the Rules only provide the SID
            // This also works if the SID is not resolvable (e.g. if the user was removed from the system)
            string currentUserSid = currentUser.User.Value;

            foreach (FileSystemAccessRule rule in acl)
            {
                // Only rules for the current user's SID or one of its groups count; rules for
                // other identities are skipped.
                if (rule.IdentityReference.ToString() != currentUserSid && !currentUser.Groups.Contains(rule.IdentityReference))
                    continue;

                // A Deny on any single read right is enough to refuse, whatever Allow rules come
                // before or after it.
                if (rule.FileSystemRights.HasFlag(FileSystemRights.Read) ||
                    rule.FileSystemRights.HasFlag(FileSystemRights.ReadAttributes) ||
                    rule.FileSystemRights.HasFlag(FileSystemRights.ReadData))
                {
                    if (rule.AccessControlType == AccessControlType.Deny)
                    {
                        // Found Deny for User or Group -> has no Permissions
                        return false;
                    }
                }

                // An Allow only counts when one rule grants all three read rights together; rights
                // split across several rules leave this false.
                if (rule.FileSystemRights.HasFlag(FileSystemRights.Read) &&
                    rule.FileSystemRights.HasFlag(FileSystemRights.ReadAttributes) &&
                    rule.FileSystemRights.HasFlag(FileSystemRights.ReadData) &&
                    rule.AccessControlType == AccessControlType.Allow)
                {
                    // We can not return directly here, because there could be Deny for another group, which is stronger
                    isAllow = true;
                }
            }

            // With no matching rules, or none granting every read right, the result is false.
            return isAllow;
        }

        // https://stackoverflow.com/a/48169635
        public static bool IsWriteable(this DirectoryInfo me)
        {
            AuthorizationRuleCollection acl;
            WindowsIdentity currentUser;

            // We can not get the permissions if UAC is active, but the directory can still be readable
            // (recognize by the UnauthorizedAccessException)
            try
            {
                // As with reading, an ACL that cannot be read makes this return false.
                acl = me.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
                currentUser = WindowsIdentity.GetCurrent();
            }
            // No access at all
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (PlatformNotSupportedException)
            {
                return true;
            }

            bool isAllow = false;

            // Get the SID of the user, because the Rules only provide the SID
            // This also works if the SID is not resolvable (e.g. if the user was removed from the system)
            string currentUserSid = currentUser.User.Value;

            foreach (FileSystemAccessRule rule in acl)
            {
                if (rule.IdentityReference.ToString() != currentUserSid && !currentUser.Groups.Contains(rule.IdentityReference))
                    continue;

                // A Deny on any one write-related right ends the check at once, because Deny
                // outranks Allow.
                if (rule.FileSystemRights.HasFlag(FileSystemRights.Write) ||
                    rule.FileSystemRights.HasFlag(FileSystemRights.WriteAttributes) ||
                    rule.FileSystemRights.HasFlag(FileSystemRights.WriteData) ||
                    rule.FileSystemRights.HasFlag(FileSystemRights.AppendData) ||
                    rule.FileSystemRights.HasFlag(FileSystemRights.WriteData))
                {
                    if (rule.AccessControlType == AccessControlType.Deny)
                    {
                        // Found Deny for User or Group -> has no Permissions
                        return false;
                    }
                }

                // Write access needs a single Allow rule carrying every listed write right; a
                // partial grant is not enough.
                if (rule.FileSystemRights.HasFlag(FileSystemRights.Write) &&
                    rule.FileSystemRights.HasFlag(FileSystemRights.WriteAttributes) &&
                    rule.FileSystemRights.HasFlag(FileSystemRights.WriteData) &&
                    rule.FileSystemRights.HasFlag(FileSystemRights.AppendData) &&
                    rule.FileSystemRights.HasFlag(FileSystemRights.WriteData) &&
                    rule.AccessControlType == AccessControlType.Allow)
                {
                    // We can not return directly here, because there could be Deny for another group, which is stronger
                    isAllow = true;
                }
            }

            // True only if a full Allow was seen and no matching Deny turned up anywhere in the
            // list.
            return isAllow;
        }
    }
}
