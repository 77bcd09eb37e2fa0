/*
 * Row mapping a group name from an external login provider to a role id.
 */
namespace DraroTra.EFModels
{
    public class ExternalLoginGroupToRole
    {
        public string Id { get; set; }
        public string LoginProvider { get; set; }
        public string GroupName { get; set; }
        public string RoleId { get; set; }
    }
}
