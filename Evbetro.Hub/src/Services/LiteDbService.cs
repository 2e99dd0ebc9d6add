using Evbetro.HubSynchronization.Service;
using LiteDB;

namespace Evbetro.Hub.Services;

/// <summary>
/// The ILiteDbService over the Hub's main LiteDB file; every operation runs through the
/// SharedLiteDbService that holds that file open, so both take turns on one lock.
/// </summary>
public class LiteDbService : ILiteDbService
{
    private readonly SharedLiteDbService _sharedService;

    public LiteDbService(SharedLiteDbService sharedService)
    {
        _sharedService = sharedService;
    }

    public T Execute<T>(Func<LiteDatabase, T> operation) => _sharedService.Execute(operation);

    public void Execute(Action<LiteDatabase> operation) => _sharedService.Execute(operation);
}
