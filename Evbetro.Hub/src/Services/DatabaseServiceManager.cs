/*
 * Bundles the shared LiteDB service and the other LiteDB service so callers can get either one
 * from a single injected object. Each Execute method hands the operation straight to the chosen
 * service's Execute and returns its result unchanged.
 */
using Evbetro.HubSynchronization.Service;
using LiteDB;

namespace Evbetro.Hub.Services;

public class DatabaseServiceManager
{
    private readonly SharedLiteDbService _sharedService;
    private readonly LiteDbService _originalService;

    public DatabaseServiceManager(SharedLiteDbService sharedService, LiteDbService originalService)
    {
        _sharedService = sharedService;
        _originalService = originalService;
    }

    public SharedLiteDbService SharedService => _sharedService;
    public LiteDbService OriginalService => _originalService;

    public T ExecuteWithOriginal<T>(Func<LiteDatabase, T> operation)
    {
        return _originalService.Execute(operation);
    }

    public T ExecuteWithShared<T>(Func<LiteDatabase, T> operation)
    {
        return _sharedService.Execute(operation);
    }
}
