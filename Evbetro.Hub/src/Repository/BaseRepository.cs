/*
 * Abstract base that gives each repository one shared database service and two protected Execute
 * helpers, one returning a value and one not, which pass a LiteDatabase callback through to that
 * service.
 */
using Evbetro.HubSynchronization.Service;
using LiteDB;
using System;

namespace Evbetro.Hub.Repository
{
    public abstract class BaseRepository
    {
        protected readonly SharedLiteDbService _sharedDbService;
        protected BaseRepository(SharedLiteDbService sharedDbService)
        {
            _sharedDbService = sharedDbService ?? throw new ArgumentNullException(nameof(sharedDbService));
        }

        protected T Execute<T>(Func<LiteDatabase, T> operation)
        {
            return _sharedDbService.Execute(operation);
        }

        protected void Execute(Action<LiteDatabase> operation)
        {
            _sharedDbService.Execute(operation);
        }
    }
}
