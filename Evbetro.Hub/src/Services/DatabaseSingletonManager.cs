/*
 * Keeps one process-wide SharedLiteDbService, created on first use under a lock with a second null
 * check, so concurrent first callers build only one.
 */
using Evbetro.HubSynchronization.Service;

namespace Evbetro.Hub.Services;

public static class DatabaseSingletonManager
{
    private static SharedLiteDbService? _instance;
    private static readonly object _lock = new object();

    /// <summary>
    /// Only the call that creates the instance uses dbPath and password; later calls get the
    /// existing one whatever they pass.
    /// </summary>
    public static SharedLiteDbService GetInstance(string dbPath, string password)
    {
        if (_instance == null)
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new SharedLiteDbService(dbPath, password);
                }
            }
        }
        return _instance;
    }

    /// <summary>
    /// Disposes and clears under the same lock, so the next GetInstance builds a fresh instance.
    /// </summary>
    public static void DisposeInstance()
    {
        lock (_lock)
        {
            _instance?.Dispose();
            _instance = null;
        }
    }
}
