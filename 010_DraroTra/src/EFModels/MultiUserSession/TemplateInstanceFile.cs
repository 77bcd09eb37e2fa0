/*
 * Ties a TemplateId and its TemplateInstanceId to a CommentId under a string Id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace DraroTra.EFModels.MultiUserSession
{
    public class TemplateInstanceFile
    {
        public string Id { get; set; }
        public string TemplateId { get; set; }
        public string TemplateInstanceId { get; set; }
        public string CommentId { get; set; }
    }
}
