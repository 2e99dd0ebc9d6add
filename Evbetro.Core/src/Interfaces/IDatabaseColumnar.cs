namespace Evbetro.Core.Interfaces;

/// <summary>
/// Interface used to store and retrieve any Cassandra based data.
/// </summary>
public interface IDatabaseColumnar
{
    /// <summary>
    /// Must be called before ExecuteQuery or GetObjects.
    /// </summary>
    void Connect(string keySpace);
    /// <summary>
    /// The query text is sent as is.
    /// </summary>
    Task ExecuteQuery(string query);
    Task<IQueryable<T>> GetObjects<T>(string query);
    void Disconnect();   
}
