using LiteDB;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evbetro.HubSynchronization.Service
{
    /// <summary>
    /// Wraps one password-protected LiteDatabase and passes every operation through a SemaphoreSlim
    /// of count one. As a result, only one delegate runs against the database at a time, whether it
    /// came through the sync or async methods. The async methods wait with no limit, while the sync
    /// methods give up after 30 seconds by throwing TimeoutException. Release sits in finally, so
    /// an operation that throws still frees the lock.
    /// </summary>
    public class SharedLiteDbService : IDisposable
    {
        private readonly LiteDatabase _database;
        /// <summary>
        /// The semaphore is not reentrant. An operation that calls back into this instance waits on
        /// itself: the sync form throws after 30 seconds and the async form never returns.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        private bool _disposed;

        public SharedLiteDbService(string dbPath, string password)
        {
            var connectionString = new ConnectionString
            {
                Filename = dbPath,
                Password = password
            };

            _database = new LiteDatabase(connectionString);
            _semaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Only the wait is asynchronous. The delegate runs synchronously on the resumed thread
        /// while it holds the lock, so a long operation blocks every other caller.
        /// </summary>
        public async Task<T> ExecuteAsync<T>(Func<LiteDatabase, T> operation)
        {
            await _semaphore.WaitAsync();
            try
            {
                return operation(_database);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public T Execute<T>(Func<LiteDatabase, T> operation)
        {
            if (!_semaphore.Wait(TimeSpan.FromSeconds(30))) // 30 second timeout
            {
                throw new TimeoutException("Database operation timed out after 30 seconds. This may indicate a deadlock or long-running operation.");
            }
            
            try
            {
                return operation(_database);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task ExecuteAsync(Action<LiteDatabase> operation)
        {
            await _semaphore.WaitAsync();
            try
            {
                operation(_database);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public void Execute(Action<LiteDatabase> operation)
        {
            if (!_semaphore.Wait(TimeSpan.FromSeconds(30))) // 30 second timeout
            {
                throw new TimeoutException("Database operation timed out after 30 seconds. This may indicate a deadlock or long-running operation.");
            }
            
            try
            {
                operation(_database);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// The _disposed flag makes a repeat call do nothing. Any Execute call after disposal fails
        /// on the disposed semaphore with ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _semaphore?.Dispose();
                _database?.Dispose();
                _disposed = true;
            }
        }
    }
}
