/*
 * Entity record for an experience file on disk, with its size in bytes and its file times.
 */
using System;

namespace DraroTra.EFModels.FileConversion
{
    /// <summary>
    /// An experience file stored on disk.
    /// </summary>
    public class ExperienceFile
    {
        /// <summary>
        /// ProcessExperienceResultFileFromExternalServer also uses this id as the name of the
        /// file's own folder under expDataDir.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string Filepath { get; set; }
        public long FileSize { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
    }
}
