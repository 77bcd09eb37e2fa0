namespace DraroTra.Logic
{
    /// <summary>
    /// The data retention rules; each is stored as a setting named after its member.
    /// </summary>
    public enum DataRetentionRule
    {
        UploadedFileOnNonProc,
        UploadedFileOnProcFail,
        UploadedFileOnProcOk,
        BellelinFile,
        LogsOnProcFail,
        LogsOnProcOk,
        ExcelMetadata,
        EventLog
    }
}
