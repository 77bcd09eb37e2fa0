/*
 * Describes a file by Id, Name and a long FileSize, with created and modified DateTimes that
 * default to DateTime.MinValue.
 */
using System;

namespace DraroTra.EFModels.FileConversion
{
    public class ModelFile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public long FileSize { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
    }
}
