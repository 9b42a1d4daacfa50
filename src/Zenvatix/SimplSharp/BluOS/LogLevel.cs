namespace Zenvatix.SimplSharp.BluOS
{
    /// <summary>
    /// Severity of a log message, from the most verbose to the most severe.
    /// </summary>
    internal enum LogLevel
    {
        Trace,
        Debug,
        Information,
        Notice,
        Warning,
        Error
    }
}
