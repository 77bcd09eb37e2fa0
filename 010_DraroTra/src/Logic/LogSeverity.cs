namespace DraroTra.Logic
{
    /// <summary>
    /// Importance of a usage log entry, as stored in LoggedEvent.Importance.
    /// </summary>
    public enum LogSeverity
    {
        Info = 1,
        Warning = 2,
        Error = 3,
        Important = 4
    }
}
