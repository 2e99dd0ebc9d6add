using Cassandra;
using System;

namespace Evbetro.HubSynchronization.Utility
{
    /// <summary>
    /// Builds a cluster from the settings, with one contact point, a port, credentials and a
    /// default consistency level, then connects a session to the keyspace inside the constructor.
    /// Connection or parse failures therefore surface as exceptions at construction. Only the
    /// session is kept.
    /// </summary>
    public class ScyllaDbContext
    {
        public ISession Session { get; }

        public ScyllaDbContext(ScyllaDbSettings settings)
        {
            var cluster = Cluster.Builder()
                .AddContactPoint(settings.ContactPoint)
                .WithPort(settings.Port)
                .WithCredentials(settings.UserName, settings.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(settings.Consistency)))
                .Build();

            Session = cluster.Connect(settings.Keyspace);
        }
    }
}
