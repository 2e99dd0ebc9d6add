/*
 * Sets up a SerilogAdapter with one file target and an Information minimum, then forwards plain
 * messages, method-tagged messages and errors to it.
 */
using Evbetro.Core;
using Evbetro.Core.Adapters;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Writes information and error entries to a file log at Information level, using the path
    /// given at construction.
    /// </summary>
    public class LoggingService
    {
        private readonly SerilogAdapter _serilogAdapter;

        public LoggingService(string logPath)
        {
            var logTargets = new Dictionary<Common.LogTargets, object>
            {
                { Common.LogTargets.FileLogger, logPath },
            };
            _serilogAdapter = new SerilogAdapter(logMinimum: Common.LogLevels.Information, logTargets: logTargets);
        }

        public void LogInformation(string message)
        {
            _serilogAdapter.WriteInformation(message);
        }

        public void LogInformation(string methodName, string message)
        {
            // For example, methodName "Sync" and message "done" are written as "MethodName : Sync
            // ,Message : done".
            _serilogAdapter.WriteInformation("MethodName : " + methodName + " ,Message : " + message);
        }

        public void LogError(string message, Exception? exception)
        {
            // The null-forgiving operator only silences the nullable warning, so a null exception
            // is still passed on as null.
            _serilogAdapter.WriteError(message, exception!);
        }
    }
}
