using Evbetro.Core.Adapters;
using static Evbetro.Core.Common;

namespace Evbetro.HubSynchronization.WorkerService.Services
{
    /// <summary>
    /// Writes information and error entries to a file log at Information level, using the path
    /// given at construction.
    /// </summary>
    public class LoggingService
    {
        private readonly Dictionary<LogTargets, object> _logTargets;
        private SerilogAdapter? _serilogAdapter;
        private string _message = "";
        private string _logFilePath = "";
        public LoggingService(string logFilePath)
        {
            _logFilePath = logFilePath;
            _logTargets = new()
            {
                { LogTargets.FileLogger, _logFilePath },
            };
            _serilogAdapter = new SerilogAdapter(logMinimum: LogLevels.Information, logTargets: _logTargets);
        }

        /// <summary>
        /// The message is built in a shared field, so concurrent calls on one instance can
        /// interleave their text.
        /// </summary>
        public void LogMessage(string methodName, string message)
        {
            _message = "MethodName : " + methodName + " ,";
            _message += "Message : " + message + " ";
            _serilogAdapter?.WriteInformation(_message);
        }

        /// <summary>
        /// The id lets an information entry be matched with an error entry that carries the same
        /// id.
        /// </summary>
        public void LogInformation(string methodName, Guid id)
        {
            _message = $"LogID : {id} , ";
            _message += "MethodName : " + methodName + " ";
            _serilogAdapter?.WriteInformation(_message);
        }

        /// <summary>
        /// Uses the same id format as LogInformation so both entries can be correlated in the log.
        /// </summary>
        public void LogError(string methodName, Guid id, Exception exception)
        {
            _message = $"LogID : {id} , ";
            _message += "MethodName : " + methodName + " ";
            _serilogAdapter?.WriteError(_message, exception);
        }
    }
}
