/*
 * Entity class whose annotations map each row of the RemoteRendererConversionLog table, holding a
 * model id, a blob name, a conversion id, submit and completion times, status and error text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DraroTra.EFModels.Azure
{
    [Table("RemoteRendererConversionLog")]
    public class RemoteRendererConversionLog
    {
        [Key, Column(Order = 0)]
        public int Id { get; set; }

        [StringLength(36)]
        public string ModelId { get; set; }

        [StringLength(512)]
        public string BlobName { get; set; }

        [StringLength(36)]
        public string ArrConversionId { get; set; }

        /// <summary>
        /// Nullable datetime2 column, so a row can be stored with no time recorded here.
        /// </summary>
        [Column(TypeName = "datetime2")]
        public System.DateTime? ArrSubmitDateTime { get; set; }

        [Column(TypeName = "datetime2")]
        public System.DateTime? ArrCompletedDateTime { get; set; }

        [StringLength(20)]
        public string ArrStatus { get; set; }

        /// <summary>
        /// No StringLength is declared, so this class sets no length limit on the error text.
        /// </summary>
        public string ArrError { get; set; }
    }
}
