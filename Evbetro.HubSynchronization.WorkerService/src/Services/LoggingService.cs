/*
 * Writes method-tagged log entries to a file through a SerilogAdapter configured once in the
 * constructor with a single file target and an Information minimum level.
 */
using Evbetro.Core.Adapters;
using static Evbetro.Core.Common;

namespace Evbetro.HubSynchronization.WorkerService.Services
{
    public class LoggingService
    {
        private readonly Dictionary<LogTargets, object> _logTargets;
        private SerilogAdapter? _serilogAdapter;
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
        /// Each call builds its entry in a local, so concurrent calls on one instance keep their
        /// text apart.
        /// </summary>
        public void LogMessage(string methodName, string message)
        {
            // For LogMessage("Sync", "done") the entry reads "MethodName : Sync ,Message : done ".
            var entry = "MethodName : " + methodName + " ,";
            entry += "Message : " + message + " ";
            _serilogAdapter?.WriteInformation(entry);
        }

        public void LogInformation(string methodName, Guid id)
        {
            // Entries are prefixed with the caller-supplied id, so passing the same Guid to
            // LogInformation and LogError lets related entries be matched.
            var entry = $"LogID : {id} , ";
            entry += "MethodName : " + methodName + " ";
            _serilogAdapter?.WriteInformation(entry);
        }

        public void LogError(string methodName, Guid id, Exception exception)
        {
            var entry = $"LogID : {id} , ";
            entry += "MethodName : " + methodName + " ";
            // The exception goes to WriteError as a separate argument rather than being folded
            // into the entry text.
            _serilogAdapter?.WriteError(entry, exception);
        }
    }
}
