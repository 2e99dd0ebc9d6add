// Stand-in for the CassandraCSharpDriver package (namespace Cassandra): session, statements,
// result rows and the exceptions the project catches. Statements run at once against the
// in-process store (Store.cs, Cql.cs); the returned tasks are already complete.
using System.Collections;
using System.Net;
using System.Text.Json.Nodes;

namespace Cassandra;

public interface IStatement { }

public abstract class Statement : IStatement
{
    internal abstract RowSet Run(Session session);
}

public class SimpleStatement : Statement
{
    public string QueryString { get; }
    public object[] QueryValues { get; }
    public SimpleStatement(string query, params object[] values) { QueryString = query; QueryValues = values ?? Array.Empty<object>(); }
    internal override RowSet Run(Session session) => Cql.Parse(QueryString).Run(session, QueryValues);
}

public class PreparedStatement
{
    internal CqlCommandText Command { get; }
    public string Cql { get; }
    internal PreparedStatement(string cql) { Cql = cql; Command = global::Cassandra.Cql.Parse(cql); }
    public BoundStatement Bind(params object[] values) => new(this, values ?? Array.Empty<object>());
}

public class BoundStatement : Statement
{
    public PreparedStatement PreparedStatement { get; }
    public object[] QueryValues { get; }
    internal BoundStatement(PreparedStatement prepared, object[] values) { PreparedStatement = prepared; QueryValues = values; }
    internal override RowSet Run(Session session) => PreparedStatement.Command.Run(session, QueryValues);
}

public interface ISession : IDisposable
{
    string Keyspace { get; }
    UdtMappingDefinitions UserDefinedTypes { get; }
    RowSet Execute(IStatement statement);
    RowSet Execute(string cqlQuery);
    Task<RowSet> ExecuteAsync(IStatement statement);
    PreparedStatement Prepare(string cqlQuery);
    Task<PreparedStatement> PrepareAsync(string cqlQuery);
}

internal class Session : ISession
{
    public string Keyspace { get; }
    public UdtMappingDefinitions UserDefinedTypes { get; } = new();
    internal Session(string keyspace) => Keyspace = keyspace;

    public RowSet Execute(IStatement statement) => ((Statement)statement).Run(this);
    public RowSet Execute(string cqlQuery) => Execute(new SimpleStatement(cqlQuery));

    public Task<RowSet> ExecuteAsync(IStatement statement)
    {
        try { return Task.FromResult(Execute(statement)); }
        catch (Exception e) { return Task.FromException<RowSet>(e); }
    }

    public PreparedStatement Prepare(string cqlQuery) => new(cqlQuery);

    public Task<PreparedStatement> PrepareAsync(string cqlQuery)
    {
        try { return Task.FromResult(Prepare(cqlQuery)); }
        catch (Exception e) { return Task.FromException<PreparedStatement>(e); }
    }

    public void Dispose() { }
}

public class RowSet : IEnumerable<Row>
{
    private readonly List<Row> _rows;
    internal RowSet(List<Row> rows) => _rows = rows;
    internal static RowSet Empty => new(new List<Row>());
    public IEnumerable<Row> GetRows() => _rows;
    public IEnumerator<Row> GetEnumerator() => _rows.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Row
{
    private readonly List<string> _columns;
    internal JsonObject Values { get; }
    private readonly Session _session;

    internal Row(List<string> columns, JsonObject values, Session session) { _columns = columns; Values = values; _session = session; }

    private JsonNode? Node(string name) => Values.TryGetPropertyValue(name, out var node) ? node : null;

    public bool IsNull(string name) => Node(name) == null;
    public bool IsNull(int index) => IsNull(_columns[index]);
    public T GetValue<T>(string name) => (T)Store.FromJson(Node(name), typeof(T), _session)!;
    public T GetValue<T>(int index) => GetValue<T>(_columns[index]);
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
