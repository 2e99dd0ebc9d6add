using Evbetro.Core.Interfaces;
using SQLite;

namespace Evbetro.Core.Adapters;

/// <summary>
/// A concrete implementation of IDatabaseRelational interface to store data onto SQLite - an open source relational database. https://sqlite.org/
/// </summary>
public class SQLiteAdapter : IDatabaseRelational, IDisposable
{
    // Property to store the instance of SQLite Database
    private readonly SQLiteConnection _db;

    /// <summary>
    /// Method to initialize a SQLite Database object.
    /// </summary>
    /// <param name="dbPath">Full Path of the database file name</param>
	public SQLiteAdapter(string dbPath)
    { 
        // The connection stays open until Dispose, or otherwise until the finalizer.
        _db = new SQLiteConnection(dbPath);
    }

    /// <summary>
    /// Method to create a table for a record of type T, if that table does not exist.
    /// </summary>
    public void Create<T>()
    {
        _db.CreateTable<T>();
    }

    /// <summary>
    /// Method to fetch a record from database.
    /// </summary>
    /// <typeparam name="T">Type of the record</typeparam>
    /// <param name="id">ID of the record to be fetched</param>
    /// <returns>Instance of record T fetched from the database.</returns>
    public T Get<T>(int id) where T: new()
    {
        // Throws if no row has this primary key.
        return _db.Get<T>(id);
    }

    /// <summary>
    /// Method to fetch all records from database.
    /// </summary>
    /// <typeparam name="T">Type of the record</typeparam>
    /// <returns>IQueryable instance of T type.</returns>
    public IQueryable<T> GetAll<T>() where T: new()
    {
        // The query runs on the SQLite side only until AsQueryable; further LINQ on the result
        // runs in memory.
        return _db.Table<T>().AsQueryable<T>();
    }

    /// <summary>
    /// Method to fetch specific records from database using a LINQ Quiery.
    /// </summary>
    /// <typeparam name="T">Type of the record</typeparam>
    /// <param name="query">Query String</param>
    /// <param name="args">Arguments required to fetch records</param>
    /// <returns>IQueryable instance of T type.</returns>
    public IQueryable<T> Query<T>(string query, params object[] args) where T: new()
    {
        // The whole result list is read into memory before the IQueryable wrapper is made; args
        // fill ? placeholders in order.
        return _db.Query<T>(query, args).AsQueryable<T>();
    }

    /// <summary>
    /// Method to execute a Insert/Delete/Update SQL Query.
    /// </summary>
    /// <param name="query">SQL Query String</param>
    /// <param name="args">Arguments required for the query</param>
    /// <returns></returns>
    public int Execute(string query, params object[] args)
    {
        return _db.Execute(query, args);
    }
    
    /// <summary>
    /// Method to Insert a New Record into the Database.
    /// </summary>
    /// <typeparam name="T">Type of the record</typeparam>
    /// <param name="record">Record to be inserted</param>
    /// <returns>Number of Records Inserted.</returns>
    public int Insert<T>(T record)
    {
        // Returns the count of inserted rows, not the new key.
        return _db.Insert(record);
    }

    /// <summary>
    /// Method to Update an Exising Record into the Database.
    /// </summary>
    /// <typeparam name="T">Type of the record</typeparam>
    /// <param name="record">Record to be updated</param>
    /// <returns>Number of Records Updated.</returns>
    public int Update<T>(T record)
    {
        // Needs a primary key on T; rows are matched by that key.
        return _db.Update(record);
    }

    /// <summary>
    /// Method to Delete an Exising Record into the Database.
    /// </summary>
    /// <typeparam name="T">Type of the record</typeparam>
    /// <param name="record">Record to be deleted</param>
    /// <returns>Number of Records Deleted.</returns>
    public int Delete<T>(T record)
    {
        return _db.Delete(record);
    }

    /// <summary>
    /// Method to drop/delete/remove a table assicoiated with type T from database.
    /// </summary>
    /// <typeparam name="T">Type as table</typeparam>
    public void Drop<T>()
    {
        _db.DropTable<T>();
    }

    /// <summary>
    /// Destructor of this class to close open database connection.
    /// </summary>

    ~SQLiteAdapter()
    {
        // Runs on the finalizer thread at a time the garbage collector chooses.
        _db.Close();
    }

    /// <summary>
    /// Closes the database connection at once.
    /// </summary>
    public void Dispose()
    {
        _db.Close();
        GC.SuppressFinalize(this);
    }

}
