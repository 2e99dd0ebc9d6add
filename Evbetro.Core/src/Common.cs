namespace Evbetro.Core;

/// <summary>
/// Evbetro Core Classes; Interfaces and Definitations.
/// </summary>
public static class Common
{
    /// <summary>
    /// Defination of the Logging levels
    /// </summary>
    public enum LogLevels
    {
        /// <summary>
        /// The order runs from least to most severe; SerilogAdapter maps each value to the matching
        /// Serilog minimum level.
        /// </summary>
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }

    /// <summary>
    /// Console output is always on, so it is not listed here.
    /// </summary>
    public enum LogTargets
    {
        /// <summary>
        /// The value paired with this key in the dictionary is the log file name.
        /// </summary>
        FileLogger,
        GrafanaLoki,
    }
}
