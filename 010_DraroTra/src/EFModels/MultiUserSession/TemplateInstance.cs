/*
 * Entity record of a session's copy of a template. It holds the template id and the session name,
 * the author's id and name, and created and modified times.
 */
using System;

namespace DraroTra.EFModels.MultiUserSession
{
    /// <summary>
    /// A session's filled-in copy of a template.
    /// </summary>
    public class TemplateInstance
    {
        public string Id { get; set; }
        public string TemplateId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string AuthorName { get; set; }
        public string AuthorUserId { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public string SessionName { get; set; }
    }
}
