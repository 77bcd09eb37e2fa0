/*
 * Records one conversion from an InputFileId to an OutputFileId, with the Tpm job id, status,
 * error, process and option string, plus the user-supplied and server options.
 */
using System;

namespace DraroTra.EFModels.FileConversion
{
    public class FileConversionLog
    {
        public int Id { get; set; }
        public string InputFileId { get; set; }
        public string OutputFileId { get; set; }
        /// <summary>
        /// Both Tpm times are nullable, so either may be absent; TpmJobId is a non-nullable int and
        /// reads 0 when never set.
        /// </summary>
        public DateTime? TpmSubmitDateTime { get; set; }
        public int TpmJobId { get; set; }
        public DateTime? TpmCompletedDateTime { get; set; }
        public string TpmStatus { get; set; }
        public string TpmError { get; set; }
        public string TpmProcess { get; set; }
        public string TpmOptionString { get; set; }
        public string UserSuppliedOptions { get; set; }
        public string ServerOptions { get; set; }
    }
}
