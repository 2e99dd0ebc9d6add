using Evbetro.Core.Interfaces;
using Cassandra;
using Cassandra.Mapping;

namespace Evbetro.Core.Cloud.ScyllaDB;

/// <summary>
/// Represents a ScyllaDB Cluster that can be connected to and executed queries on.
/// </summary>
public class ScyllaCluster : IDatabaseColumnar
{
    /// <summary>
    /// A single-host Cassandra-driver cluster, built once; sessions are opened per keyspace by
    /// Connect.
    /// </summary>
    private readonly Cluster _cluster; // Represents the ScyllaDB Cluster
    private ISession _session; // Represents the Connection of the ScyllaDB Cluster

    /// <summary>
    /// Represents a ScyllaDB Cluster that can be connected to and executed queries on.
    /// </summary>
    public ScyllaCluster(string hostName, string userName, string password)
    {
        _cluster = Cluster.Builder()
                .AddContactPoint(hostName)
                .WithCredentials(userName, password)
                .Build();
    }

    /// <summary> 
    /// Method to initializes a connection to a specified ScyllaDB keyspace.
    /// </summary>
    /// <param name="keySpace">Keyspace name.</param>
    public void Connect(string keySpace)
    {
        // Calling this again replaces the session without disposing the earlier one.
        _session = _cluster.Connect(keySpace);
    }

    /// <summary>
    /// Method to execute a query on a specified ScyllaDB keyspace.
    /// </summary>
    /// <param name="query">CQL Query string.</param>
    /// <exception cref="Exception">Exception thrown when the session is not connected to the ScyllaDB cluster.</exception> 
    public async Task ExecuteQuery(string query)
    {
        if (_session == null)
        {
            throw new Exception("Session is not connected to the Cluster");
        }

        // The query text is sent as is, with no bound values, so any values must already be part
        // of the CQL string.
        await _session.ExecuteAsync(new SimpleStatement(query));
    }

    /// <summary>
    /// Method to execute a data mapping query on a specified ScyllaDB keyspace and select the required object.
    /// </summary>
    /// <param name="query">CQL Query string.</param>
    /// <returns>Queryable List of Mapped Objects.</returns>
    /// <exception cref="Exception">Exception thrown when the session is not connected to the ScyllaDB cluster.</exception> 
    public async Task<IQueryable<T>> GetObjects<T>(string query)
    {
        if (_session == null)
        {
            throw new Exception("Session is not connected to the Cluster");
        }
        
        // A new mapper is made per call over the current session; results are fetched in full
        // before being wrapped as IQueryable.
        var mapper = new Mapper(_session);
        var tables = await mapper.FetchAsync<T>(query);

        return tables.AsQueryable();
    }

    /// <summary>
    /// Method to close the connection to a specified ScyllaDB keyspace.
    /// </summary>
    public void Disconnect()
    {
        // Safe to call before Connect. The field keeps the disposed session, so the null check in
        // the query methods still passes afterwards.
        _session?.Dispose();
    }

    /// <summary>
    /// Destructor for cleaning up resources.
    /// </summary>
    ~ScyllaCluster()
    {
        // Runs on the finalizer thread, at a time the garbage collector chooses; the session is
        // disposed before the cluster.
        Disconnect();
        _cluster.Dispose();
    }

}
