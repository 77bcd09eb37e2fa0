/*
 * Captures one save of a session: the session name, SessionId and instance id, the model's and
 * experience's names and ids, the ExperienceData text, and when it was saved and by which user.
 */
using System;

namespace DraroTra.EFModels.MultiUserSession
{
    public class MultiUserSessionSave
    {
        public string Id { get; set; }
        public string SessionName { get; set; }
        public string SessionId { get; set; }
        public string SessionInstanceId { get; set; }
        public string ModelName { get; set; }
        public string ModelId { get; set; }
        public string ExperienceName { get; set; }
        public string ExperienceData { get; set; }
        public DateTime SaveDateTime { get; set; }
        public string SavedByUserId { get; set; }
    }
}
