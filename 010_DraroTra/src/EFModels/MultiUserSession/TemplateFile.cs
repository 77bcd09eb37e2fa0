/*
 * Entity record for a multi-user session template file. It holds the name, type, description,
 * size, created and modified times, and the author's user id and display name.
 */
using System;

namespace DraroTra.EFModels.MultiUserSession
{
    /// <summary>
    /// A multi-user session template file and its author.
    /// </summary>
    public class TemplateFile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public long FileSize { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public string AuthorUserId { get; set; }
        public string AuthorName { get; set; }
    }
}
