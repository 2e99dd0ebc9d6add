// Stand-in for the CassandraCSharpDriver package (namespace Cassandra): the cluster builder and the
// options the project sets. No network is used: the options are kept, and Connect opens a session
// on the in-process store (Store.cs) under SCYLLA_STANDIN_DATA.
namespace Cassandra;

public enum ConsistencyLevel { Any, One, Two, Three, Quorum, All, LocalQuorum, EachQuorum, Serial, LocalSerial, LocalOne }

public enum HostDistance { Local, Remote, Ignored }

public class QueryOptions
{
    internal ConsistencyLevel ConsistencyLevel { get; private set; } = ConsistencyLevel.LocalOne;
    public QueryOptions SetConsistencyLevel(ConsistencyLevel level) { ConsistencyLevel = level; return this; }
}

public class SocketOptions
{
    internal bool? KeepAlive { get; private set; }
    internal bool? TcpNoDelay { get; private set; }
    internal int ConnectTimeoutMillis { get; private set; } = 5000;
    internal int ReadTimeoutMillis { get; private set; } = 12000;
    public SocketOptions SetKeepAlive(bool value) { KeepAlive = value; return this; }
    public SocketOptions SetTcpNoDelay(bool value) { TcpNoDelay = value; return this; }
    public SocketOptions SetConnectTimeoutMillis(int value) { ConnectTimeoutMillis = value; return this; }
    public SocketOptions SetReadTimeoutMillis(int value) { ReadTimeoutMillis = value; return this; }
}

public class PoolingOptions
{
    private readonly Dictionary<HostDistance, int> _core = new(), _max = new();
    internal int HeartBeatInterval { get; private set; }
    public PoolingOptions SetCoreConnectionsPerHost(HostDistance distance, int count) { _core[distance] = count; return this; }
    public PoolingOptions SetMaxConnectionsPerHost(HostDistance distance, int count) { _max[distance] = count; return this; }
    public PoolingOptions SetHeartBeatInterval(int millis) { HeartBeatInterval = millis; return this; }
}

public interface IReconnectionPolicy { }

public class ExponentialReconnectionPolicy : IReconnectionPolicy
{
    internal long BaseDelayMs { get; }
    internal long MaxDelayMs { get; }
    public ExponentialReconnectionPolicy(long baseDelayMs, long maxDelayMs) { BaseDelayMs = baseDelayMs; MaxDelayMs = maxDelayMs; }
}

public class Builder
{
    internal readonly List<string> ContactPoints = new();
    internal int Port = 9042;
    internal string? UserName, Password;
    internal QueryOptions QueryOptions = new();
    internal SocketOptions SocketOptions = new();
    internal PoolingOptions PoolingOptions = new();
    internal IReconnectionPolicy? ReconnectionPolicy;

    public Builder AddContactPoint(string address) { ContactPoints.Add(address); return this; }
    public Builder WithPort(int port) { Port = port; return this; }
    public Builder WithCredentials(string userName, string password) { UserName = userName; Password = password; return this; }
    public Builder WithQueryOptions(QueryOptions options) { QueryOptions = options; return this; }
    public Builder WithSocketOptions(SocketOptions options) { SocketOptions = options; return this; }
    public Builder WithPoolingOptions(PoolingOptions options) { PoolingOptions = options; return this; }
    public Builder WithReconnectionPolicy(IReconnectionPolicy policy) { ReconnectionPolicy = policy; return this; }
    public Cluster Build() => new(this);
}

public interface ICluster : IDisposable
{
    ISession Connect(string keyspace);
}

public class Cluster : ICluster
{
    internal Builder Options { get; }
    internal Cluster(Builder options) => Options = options;

    public static Builder Builder() => new();

    /// <summary>Opens a session on the keyspace's folder of the store.</summary>
    public ISession Connect(string keyspace)
    {
        try
        {
            // Any keyspace name is accepted, because its folder is created when absent; the real
            // driver's Connect answers a keyspace that does not exist with InvalidQueryException.
            Directory.CreateDirectory(Store.KeyspacePath(keyspace));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            var endPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, Options.Port);
            throw new NoHostAvailableException(new Dictionary<System.Net.IPEndPoint, Exception> { [endPoint] = e });
        }
        return new Session(keyspace);
    }

    /// <summary>
    /// Disposing does nothing in this stub, and sessions opened from it keep working; the real
    /// Cluster.Dispose shuts down the cluster and its connections.
    /// </summary>
    public void Dispose() { }
}
