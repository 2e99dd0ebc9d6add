namespace Evbetro.Core.Interfaces;

/// <summary>
/// Interface used to store and retrieve any relational data. (i.e. SQL Databases - Tables and Records)
/// </summary>
public interface IDatabaseRelational
{
    /// <summary>
    /// Does nothing if the table already exists.
    /// </summary>
    void Create<T>();
    /// <summary>
    /// Throws if no row has this id.
    /// </summary>
    T Get<T>(int id) where T: new();
    IQueryable<T> GetAll<T>() where T: new();
    /// <summary>
    /// args fill the ? placeholders in order.
    /// </summary>
    IQueryable<T> Query<T>(string query, params object[] args) where T: new();
    /// <summary>
    /// Returns the count of rows changed.
    /// </summary>
    int Execute(string query, params object[] args);
    /// <summary>
    /// Returns a row count, not a key.
    /// </summary>
    int Insert<T>(T record);
    int Update<T>(T record);
    int Delete<T>(T record);
    void Drop<T>();
}
