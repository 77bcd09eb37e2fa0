/*
 * Entity classes mapping two count tables keyed by an integer Id. Each row ties a layout
 * experience id and a component id to a Count, and the slice table adds a BaseModelId column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Web;

namespace DraroTra.EFModels.ExperienceData
{
    /// <summary>
    /// Same shape as LayoutExperienceComponentCount plus BaseModelId, which allows 64 characters
    /// rather than the 36 of the id columns.
    /// </summary>
    [Table("LayoutExperienceSliceComponentCount")]
    public class LayoutExperienceSliceComponentCount
    {
        [Key, Column(Order = 0)]
        public int Id { get; set; }

        [StringLength(36)]
        public string LayoutExperienceId { get; set; }

        [StringLength(36)]
        public string ComponentId { get; set; }

        [StringLength(64)]
        public string ComponentName { get; set; }

        [StringLength(64)]
        public string BaseModelId { get; set; }

        public int Count { get; set; }
    }

    [Table("LayoutExperienceComponentCount")]
    public class LayoutExperienceComponentCount
    {
        [Key, Column(Order = 0)]
        public int Id { get; set; }

        [StringLength(36)]
        public string LayoutExperienceId { get; set; }

        [StringLength(36)]
        public string ComponentId { get; set; }

        [StringLength(64)]
        public string ComponentName { get; set; }

        public int Count { get; set; }
    }
}
