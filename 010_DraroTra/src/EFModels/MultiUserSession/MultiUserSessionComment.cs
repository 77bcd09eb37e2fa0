/*
 * Holds one comment in a session instance: author, model, component and experience references, its
 * Type and Text, created and modified stamps, a FileSize and FileExtension, the user's and model's
 * position and rotation, a PlacementType and a display offset.
 */
using System;

namespace DraroTra.EFModels.MultiUserSession
{
    public class MultiUserSessionComment
    {
        public string Id { get; set; }
        public string AuthorName { get; set; }
        public string AuthorUserId { get; set; }
        public string SessionName { get; set; }
        public string SessionInstanceId { get; set; }
        public string ModelName { get; set; }
        public string ModelId { get; set; }
        public string ComponentInstanceId { get; set; }
        public string ExperienceName { get; set; }
        public string ExperienceData { get; set; }
        public string Type { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Non-nullable, so a time that is never set reads DateTime.MinValue.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public string ModifiedByUserId { get; set; }
        public long FileSize { get; set; }
        public string FileExtension { get; set; }
        /// <summary>
        /// Position and rotation are kept as separate double components per axis rather than as a
        /// vector type, both for the user here and for the model below.
        /// </summary>
        public double UserPosX { get; set; }
        public double UserPosY { get; set; }
        public double UserPosZ { get; set; }
        public double UserRotX { get; set; }
        public double UserRotY { get; set; }
        public double UserRotZ { get; set; }
        public double ModelPosX { get; set; }
        public double ModelPosY { get; set; }
        public double ModelPosZ { get; set; }
        public double ModelRotX { get; set; }
        public double ModelRotY { get; set; }
        public double ModelRotZ { get; set; }
        /// <summary>
        /// PlacementType is free text; the offset after it is again split into three doubles.
        /// </summary>
        public string PlacementType { get; set; }
        public double DisplayOffsetX { get; set; }
        public double DisplayOffsetY { get; set; }
        public double DisplayOffsetZ { get; set; }
    }
}
