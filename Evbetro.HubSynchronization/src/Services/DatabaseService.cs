/*
 * Wraps a LiteDatabase opened without a password and exposes the raw database and its collections.
 * Disposing this service disposes the database, and any collection or Database reference handed
 * out then becomes unusable.
 */
using LiteDB;
using System;

namespace Evbetro.HubSynchronization.Services;

/// <summary>
/// Database service to manage LiteDB access across the application.
/// </summary>
public class DatabaseService : IDisposable
{
    private readonly LiteDatabase _liteDatabase;

    public DatabaseService(string databasePath)
    {
        _liteDatabase = new LiteDatabase(@"Filename=" + databasePath);
    }

    public LiteDatabase Database => _liteDatabase;

    public ILiteCollection<T> GetCollection<T>(string name)
    {
        return _liteDatabase.GetCollection<T>(name);
    }

    public void Dispose()
    {
        _liteDatabase?.Dispose();
    }
}
