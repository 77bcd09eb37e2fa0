/*
 * For one FolderId and UserId pair, stores a FolderVisibility flag that reads false when unset.
 */
namespace DraroTra.EFModels.FolderStructure
{
    public class FolderVisibilityPermission
    {
        public int Id { get; set; }
        public string FolderId { get; set; }
        public string UserId { get; set; }
        public bool FolderVisibility { get; set; }
    }
}
