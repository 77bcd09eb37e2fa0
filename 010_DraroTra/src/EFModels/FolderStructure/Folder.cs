using System;

namespace DraroTra.EFModels.FolderStructure
{
    /// <summary>
    /// A folder of the project structure; Owner is the id of the user whose folder it is.
    /// </summary>
    public class Folder
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Owner { get; set; }
    }
}
