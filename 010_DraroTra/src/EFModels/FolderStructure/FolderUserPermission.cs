/*
 * Grants a UserId a PermissionLevel on a FolderId; the level is free-form text, not an enum.
 */
namespace DraroTra.EFModels.FolderStructure
{
    public class FolderUserPermission
    {
        public int Id { get; set; }
        public string FolderId { get; set; }
        public string UserId { get; set; }
        public string PermissionLevel { get; set; }
    }
}
