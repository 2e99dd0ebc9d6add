namespace Evbetro.Core.Interfaces;

/// <summary>
/// Interface used to write log entries/messages.
/// </summary>
public interface ILogWriter
{
    /// <summary>
    /// The levels rise from Verbose to Fatal; messages below the configured minimum are dropped.
    /// </summary>
    void WriteVerbose(string message);
    void WriteDebug(string message);
    void WriteInformation(string message);
    void WriteWarning(string message);
    /// <summary>
    /// Error and Fatal also carry the exception, so its details are recorded with the message.
    /// </summary>
    void WriteError(string message, Exception exception);
    void WriteFatal(string message, Exception exception);
}
