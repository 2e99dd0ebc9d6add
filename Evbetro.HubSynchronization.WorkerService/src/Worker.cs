/*
 * Runs a background loop that logs the current time once per second while information logging is
 * enabled. When the host stops, the token cancels the pending delay, and ExecuteAsync ends through
 * the resulting cancellation exception.
 */
using Evbetro.HubSynchronization.WorkerService.Data.LiteDb;
using Evbetro.HubSynchronization.WorkerService.Transform;
using Evbetro.HubSynchronization.WorkerService.Utility;

namespace Evbetro.HubSynchronization.WorkerService
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;

        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Worker running at: {time}", DateTimeOffset.Now);
                }

                // Passing the token lets shutdown interrupt the wait at once instead of after the
                // full second.
                await Task.Delay(1000, stoppingToken);
            }
        }
    }
}
