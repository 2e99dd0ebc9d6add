/*
 * Opens the two stores from settings. LiteDbContext opens a LiteDB file with the configured
 * password, and ScyllaDbContext builds a Cassandra-driver cluster and connects a session to the
 * configured keyspace. Both connect inside their constructors, so a bad path, password or
 * unreachable host fails at construction.
 */
using Cassandra;
using LiteDB;
using System;

namespace Evbetro.HubSynchronization.WorkerService.Utility
{
    public class LiteDbContext
    {
        public LiteDatabase Database { get; }

        public LiteDbContext(LiteDbSettings settings)
        {
            Database = new LiteDatabase(new ConnectionString
            {
                Filename = settings.DatabasePath,
                Password = settings.Password
            });
        }
    }

    public class ScyllaDbContext
    {
        public ISession Session { get; }

        public ScyllaDbContext(ScyllaDbSettings settings)
        {
            // Enum.Parse here is case-sensitive, so "quorum" throws ArgumentException while
            // "Quorum" works. Reconnection waits start at one second and grow to at most ten.
            var cluster = Cluster.Builder()
                .AddContactPoint(settings.ContactPoint)
                .WithPort(settings.Port)
                .WithCredentials(settings.UserName, settings.Password)
                .WithQueryOptions(new QueryOptions()
                    .SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(settings.Consistency))) // Use configured consistency level
                .WithSocketOptions(new SocketOptions()
                    .SetKeepAlive(true)  // Enable TCP keep-alive
                    .SetTcpNoDelay(true)  // Disable Nagle's algorithm
                    .SetConnectTimeoutMillis(60000)  // Connection timeout
                    .SetReadTimeoutMillis(30000))  // Read timeout                
                .WithReconnectionPolicy(new ExponentialReconnectionPolicy(1000, 10000))  // Exponential reconnection policy
                .WithPoolingOptions(new PoolingOptions()
                    .SetCoreConnectionsPerHost(HostDistance.Local, 2)  // Pooling options for local nodes
                    .SetMaxConnectionsPerHost(HostDistance.Local, 8)  // Pooling options for local nodes
                    .SetHeartBeatInterval(30000))  // Heartbeat interval
                .Build();
            // Connect blocks until a session on the keyspace opens, and it throws if no contact
            // point can be reached.
            Session = cluster.Connect(settings.Keyspace);
        }
    }

}
