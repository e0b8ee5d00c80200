namespace Torritix.Services.PHome.Log
{
    /// <summary>
    /// The levels the jobs log at. Names that differ only by case are separate values;
    /// <see cref="Logger"/> maps each of them to a log4net level.
    /// </summary>
    public enum LogLevel
    {
        TRACE, VERBOSE, Verbose, EXTENSIVE,
        DEBUG, Debug, DevMessage,
        INFO, Info, INFORMATION, Information, NORMAL, Normal, LogInfo, LogEvent,
        WARN, WARNING, Warning, LogWarning,
        ERR, ERROR, Error, LogError,
        HIGH
    }
}
