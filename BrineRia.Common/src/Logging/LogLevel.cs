namespace BrineRia.Common.Logging
{
    /// <summary>
    /// Severity of log entries; the more severe, the lower the value.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// The values equal those of TraceLevel (Error 1 to Verbose 4). There is no member for 0
        /// (Off).
        /// </summary>
        Error = 1,
        Warn = 2,
        Info = 3,
        All = 4
    }
}
