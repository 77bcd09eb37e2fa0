/*
 * Places one ContentId inside a FolderId, and IsFolder tells whether that content is itself a
 * folder.
 */
namespace DraroTra.EFModels.FolderStructure
{
    public class FolderContent
    {
        public int Id { get; set; }
        public string FolderId { get; set; } = null!;
        public string ContentId { get; set; } = null!;
        public bool IsFolder { get; set; }
    }
}
