/*
 * Comment access levels; None is zero, so a default value grants nothing.
 */
using Unity.Netcode;

namespace XRServer {
    public enum CommentsPermissions {
        None = 0,
        Write,
        Edit
    }
}
