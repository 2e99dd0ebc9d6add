// Stand-in for the CassandraCSharpDriver package (namespace Cassandra): session, statements,
// result rows and the exceptions the project catches. Statements run at once against the
// in-process store (Store.cs, Cql.cs); the returned tasks are already complete.
using System.Collections;
using System.Net;
using System.Text.Json.Nodes;

namespace Cassandra;

public interface IStatement { }

/// <summary>Runs work at once and hands back its result, or its exception, as a completed task.</summary>
internal static class Completed
{
    public static Task<T> Run<T>(Func<T> work)
    {
        try { return Task.FromResult(work()); }
        catch (Exception e) { return Task.FromException<T>(e); }
    }
}

public abstract class Statement : IStatement
{
    internal abstract RowSet Run(Session session);
}

public class SimpleStatement : Statement
{
    private string QueryString { get; }
    private object[] QueryValues { get; }
    public SimpleStatement(string query, params object[] values) { QueryString = query; QueryValues = values ?? Array.Empty<object>(); }
    internal override RowSet Run(Session session) => Cql.Parse(QueryString).Run(session, QueryValues);
}

public class PreparedStatement
{
    internal CqlCommandText Command { get; }
    internal PreparedStatement(string cql) { Command = global::Cassandra.Cql.Parse(cql); }
    public BoundStatement Bind(params object[] values) => new(this, values ?? Array.Empty<object>());
}

public class BoundStatement : Statement
{
    private PreparedStatement PreparedStatement { get; }
    private object[] QueryValues { get; }
    internal BoundStatement(PreparedStatement prepared, object[] values) { PreparedStatement = prepared; QueryValues = values; }
    internal override RowSet Run(Session session) => PreparedStatement.Command.Run(session, QueryValues);
}

public interface ISession : IDisposable
{
    UdtMappingDefinitions UserDefinedTypes { get; }
    RowSet Execute(IStatement statement);
    Task<RowSet> ExecuteAsync(IStatement statement);
    Task<PreparedStatement> PrepareAsync(string cqlQuery);
}

internal class Session : ISession
{
    private readonly string _keyspace;
    private bool _disposed;
    /// <summary>Every query goes through this; a disposed session refuses it, as a shut-down driver session does.</summary>
    public string Keyspace => Open()._keyspace;
    public UdtMappingDefinitions UserDefinedTypes { get; } = new();
    internal Session(string keyspace) => _keyspace = keyspace;

    private Session Open() => _disposed ? throw new ObjectDisposedException(nameof(Session)) : this;

    public RowSet Execute(IStatement statement) => ((Statement)statement).Run(Open());

    public Task<RowSet> ExecuteAsync(IStatement statement) => Completed.Run(() => Execute(statement));

    public Task<PreparedStatement> PrepareAsync(string cqlQuery) => Completed.Run(() => new PreparedStatement(cqlQuery));

    public void Dispose() => _disposed = true;
}

public class RowSet : IEnumerable<Row>
{
    private readonly List<Row> _rows;
    internal RowSet(List<Row> rows) => _rows = rows;
    internal static RowSet Empty => new(new List<Row>());
    public IEnumerator<Row> GetEnumerator() => _rows.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Row
{
    internal JsonObject Values { get; }
    private readonly Session _session;

    internal Row(JsonObject values, Session session) { Values = values; _session = session; }

    /// <summary>
    /// A column the row lacks reads as null here, so IsNull gives true and GetValue converts null;
    /// the real Row throws for a column name the result does not contain.
    /// </summary>
    private JsonNode? Node(string name) => Values.TryGetPropertyValue(name, out var node) ? node : null;

    public bool IsNull(string name) => Node(name) == null;
    public T GetValue<T>(string name) => (T)Store.FromJson(Node(name), typeof(T), _session)!;
}

public class DriverException : Exception
{
    public DriverException(string message, Exception? inner = null) : base(message, inner) { }
}

public class QueryValidationException : DriverException
{
    public QueryValidationException(string message) : base(message) { }
}

/// <summary>The server's answer to CQL text it cannot parse.</summary>
public class SyntaxError : QueryValidationException
{
    public SyntaxError(string message) : base(message) { }
}

public class InvalidQueryException : QueryValidationException
{
    public InvalidQueryException(string message) : base(message) { }
}

public class NoHostAvailableException : DriverException
{
    public IDictionary<IPEndPoint, Exception> Errors { get; }
    public NoHostAvailableException(IDictionary<IPEndPoint, Exception> errors)
        : base("All hosts tried for query failed (tried " + string.Join(", ", errors.Select(e => e.Key + ": " + e.Value.Message)) + ")")
        => Errors = errors;
}
