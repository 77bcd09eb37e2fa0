/*
 * Serializable record of a saved layout experience's name, id, last change time and saved flag,
 * with GetInfoString joining them into one labelled line for logs.
 */
using System;

namespace XRServer
{
    [Serializable]
    public class LayoutSaveInfo
    {
        public string ExperienceName;
        public Guid ExperienceID;
        public DateTime LastModificationTime;
        public bool HasBeenSaved;

        public LayoutSaveInfo(string name, Guid id, DateTime time, bool hasBeenSaved)
        {
            ExperienceName = name;
            ExperienceID = id;
            LastModificationTime = time;
            HasBeenSaved = hasBeenSaved;
        }
        
        public string GetInfoString()
        {
            return $"{"ExpName = "}{ExperienceName}{", ExpID = "}{ExperienceID}{", LastModTime = "}{LastModificationTime}" +
                   $"{", HasBeenSaved = "}{HasBeenSaved}";
        }
    }
}
