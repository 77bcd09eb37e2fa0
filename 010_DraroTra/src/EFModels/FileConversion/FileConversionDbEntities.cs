/*
 * Entity classes mapping file conversion tables: text properties for two kinds of files, renderer
 * recommendations and the rows linking them to guides, uploaded file records, and default
 * multi-user session settings. Rows refer to one another only through plain string id columns,
 * with no navigation properties or foreign key attributes, so related rows are joined by matching
 * values. String keys are not generated by the database and must be set before insert.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace DraroTra.EFModels.FileConversion
{
    /// <summary>
    /// The class name differs from its table name; queries for this class go to
    /// ScanDataTextProperty.
    /// </summary>
    [Table("ScanDataTextProperty")]
    public class ScanDataFileProperty
    {
        [Key, Column(Order = 0)]
        [StringLength(36)]
        public string Id { get; set; }

        [StringLength(36)]
        public string ScanDataFileId { get; set; }

        [StringLength(36)]
        public string Name { get; set; }

        /// <summary>
        /// Value is capped at 36 characters like the id columns, so a longer value fails entity
        /// validation on save.
        /// </summary>
        [StringLength(36)]
        public string Value { get; set; }
    }
    
    [Table("NonProcessedDataTextProperty")]
    public class NonProcFileProperty
    {
        [Key, Column(Order = 0)]
        [StringLength(36)]
        public string Id { get; set; }

        [StringLength(36)]
        public string NonProcFileId { get; set; }

        [StringLength(36)]
        public string Name { get; set; }

        [StringLength(36)]
        public string Value { get; set; }
    }
    
    /// <summary>
    /// Link row pairing a guide id with a RendererRecommendation id, stored in the
    /// MaterialRendererRecommendation table despite the class name.
    /// </summary>
    [Table("MaterialRendererRecommendation")]
    public class GuideRendererRecommendation
    {
        [Key, Column(Order = 0)]
        public int Id { get; set; }

        [StringLength(36)]
        public string GuideId { get; set; }

        [StringLength(36)]
        public string RendererRecommendationId { get; set; }
    }
    
    [Table("RendererRecommendation")]
    public class RendererRecommendation
    {
        [Key, Column(Order = 0)]
        [StringLength(36)]
        public string Id { get; set; }

        [StringLength(64)]
        public string Name { get; set; }

        [StringLength(32)]
        public string Value { get; set; }
    }

    [Table("UploadedFile")]
    public class UploadedFile
    {
        [Key, Column(Order = 0)]
        [StringLength(36)]
        public string Id { get; set; }

        public DateTime? UploadDateTime { get; set; }

        [StringLength(250)]
        public string UploadedBy { get; set; }

        [StringLength(250)]
        public string FileName { get; set; }

        /// <summary>
        /// Non-nullable sizes and CadFormatChecked default to 0 and false when not set.
        /// </summary>
        public long FileSize { get; set; }

        public long FileSizeNonCompressed { get; set; }

        public bool CadFormatChecked { get; set; }

        [StringLength(36)]
        public string CadFormat { get; set; }

        [StringLength(250)]
        public string CadFormatFull { get; set; }
    }

    [Table("DefaultMultiUserSessionSetting")]
    public class DefaultMultiUserSessionSetting
    {
        [Key, Column(Order = 0)]
        [StringLength(36)]
        public string Id { get; set; }

        [StringLength(250)]
        public string Name { get; set; }

        [StringLength(32)]
        public string Value { get; set; }
    }
}
