/*
 * Entity classes for material mapping tables: a MaterialMapping row, application material
 * definitions that point to it through MaterialMappingId, and name and value properties that point
 * to a definition through AppMatDefinitionId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace DraroTra.EFModels.FileConversion.Materials
{
    [Table("ApplicationMaterialDefinition")]
    public class ApplicationMaterialDefinition
    {
        [Key, Column(Order = 0)]
        [StringLength(36)]
        public string Id { get; set; }

        [StringLength(36)]
        public string MaterialMappingId { get; set; }

        [StringLength(64)]
        public string ApplicationName { get; set; }

        [StringLength(64)]
        public string MaterialName { get; set; }

        /// <summary>
        /// Non-nullable flag, so every definition row stores true or false.
        /// </summary>
        public bool Active { get; set; }
    }
    
    [Table("ApplicationMaterialDefinitionProperty")]
    public class ApplicationMaterialDefinitionProperty
    {
        /// <summary>
        /// Integer key, which EF by convention generates as an identity value, unlike the string
        /// keys of the other two tables.
        /// </summary>
        [Key, Column(Order = 0)]
        public  int Id { get; set; }

        [StringLength(36)]
        public string AppMatDefinitionId { get; set; }

        [StringLength(50)]
        public string Name { get; set; }

        [StringLength(250)]
        public string Value { get; set; }
    }

    [Table("MaterialMapping")]
    public class MaterialMapping
    {
        [Key, Column(Order = 0)]
        [StringLength(36)]
        public string Id { get; set; }

        [StringLength(36)]
        public string Name { get; set; }

        [StringLength(36)]
        public string RefNames { get; set; }
    }
}
