/*
 * Runs a caller-supplied delegate against a LiteDatabase, with or without a result.
 */
using LiteDB;

namespace Evbetro.Hub.Services;

public interface ILiteDbService
{
    T Execute<T>(Func<LiteDatabase, T> operation);
    void Execute(Action<LiteDatabase> operation);
}
