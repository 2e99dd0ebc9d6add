// Stand-in for the CassandraCSharpDriver package's LINQ part (namespace Cassandra.Data.Linq):
// Table<T>, the query chain the project builds (Where, Select, FirstOrDefault, AllowFiltering,
// Update, Insert) and the older [Table]/[Column] attributes. Queries are evaluated on the rows of
// the in-process store (Store.cs), mapped to the model classes.
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Cassandra.Data.Linq;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public class TableAttribute : Attribute
{
    public string Name { get; }
    public TableAttribute(string name, bool caseSensitive = false) => Name = name;
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class ColumnAttribute : Attribute
{
    public string Name { get; }
    public ColumnAttribute(string name) => Name = name;
}

public static class SessionExtensions
{
    public static Table<T> GetTable<T>(this ISession session) => new(session);
}

/// <summary>
/// A query over one table: filters on the model's rows, and an optional projection to T.
/// </summary>
public class CqlQuery<T> : IEnumerable<T>
{
    internal Session Session { get; }
    internal EntityMapping Entity { get; }
    internal List<LambdaExpression> Filters { get; }
    internal LambdaExpression? Projection { get; }

    internal CqlQuery(Session session, EntityMapping entity, List<LambdaExpression> filters, LambdaExpression? projection)
    {
        Session = session;
        Entity = entity;
        Filters = filters;
        Projection = projection;
    }

    /// <summary>The rows that pass every filter, as model objects, with the JSON row each came from.</summary>
    internal IEnumerable<(object Entity, JsonObject Row)> Matching(List<JsonObject> rows)
    {
        var filters = Filters.Select(f => f.Compile()).ToList();
        foreach (var row in rows)
        {
            var entity = Entity.FromRow(row, Session);
            if (filters.All(f => (bool)f.DynamicInvoke(entity)!)) yield return (entity, row);
        }
    }

    public IEnumerable<T> Execute()
    {
        var matching = Matching(Store.Read(Session.Keyspace, Entity.TableName)).Select(m => m.Entity);
        if (Projection != null)
        {
            var projection = Projection.Compile();
            matching = matching.Select(e => projection.DynamicInvoke(e)!);
        }
        return matching.Cast<T>().ToList();
    }

    public Task<IEnumerable<T>> ExecuteAsync() => Completed.Run(Execute);

    public IEnumerator<T> GetEnumerator() => Execute().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Table<T> : CqlQuery<T>
{
    public Table(ISession session) : base((Session)session, EntityMapping.For(typeof(T)), new List<LambdaExpression>(), null) { }

    public CqlInsert<T> Insert(T entity) => new(this, entity);
}

public class CqlQuerySingleElement<T>
{
    private readonly CqlQuery<T> _query;
    internal CqlQuerySingleElement(CqlQuery<T> query) => _query = query;

    public T Execute() => _query.Execute().FirstOrDefault()!;

    public Task<T> ExecuteAsync() => Completed.Run(Execute);
}

/// <summary>A change built from a table; runs by itself or through ISession.ExecuteAsync.</summary>
public abstract class CqlCommand : Statement
{
    internal Session Session { get; }
    private protected CqlCommand(Session session) => Session = session;

    public RowSet Execute() => Run(Session);

    public Task<RowSet> ExecuteAsync() => Completed.Run(Execute);
}

public class CqlInsert<T> : CqlCommand
{
    private readonly Table<T> _table;
    private readonly T _entity;
    internal CqlInsert(Table<T> table, T entity) : base(table.Session) { _table = table; _entity = entity; }

    /// <summary>Writes the row, replacing the row that has the same key.</summary>
    internal override RowSet Run(Session session)
    {
        var mapping = _table.Entity;
        var row = mapping.ToRow(_entity!, session);
        Store.Change(session.Keyspace, mapping.TableName, rows => Store.Upsert(rows, row, mapping.KeyColumns));
        return RowSet.Empty;
    }
}

public class CqlUpdate : CqlCommand
{
    private readonly Func<Session, List<JsonObject>, IEnumerable<(object Entity, JsonObject Row)>> _matching;
    private readonly string _table;
    private readonly List<(string Column, Delegate Value)> _sets;

    internal CqlUpdate(Session session, string table, Func<Session, List<JsonObject>, IEnumerable<(object, JsonObject)>> matching,
                       List<(string, Delegate)> sets) : base(session)
    {
        _table = table;
        _matching = matching;
        _sets = sets;
    }

    /// <summary>Sets each assigned column on every row that matches; a value may read the row itself.</summary>
    internal override RowSet Run(Session session)
    {
        Store.Change(session.Keyspace, _table, rows =>
        {
            foreach (var (entity, row) in _matching(session, rows).ToList())
                foreach (var (column, value) in _sets)
                    Store.Set(row, column, Store.ToJson(value.DynamicInvoke(entity), session));
        });
        return RowSet.Empty;
    }
}

public static class CqlQueryExtensions
{
    public static CqlQuery<T> Where<T>(this CqlQuery<T> query, Expression<Func<T, bool>> predicate)
    {
        if (query.Projection != null) throw new NotSupportedException("Where after Select is not supported");
        var filter = (LambdaExpression)new UtcComparisons().Visit(predicate);
        return new CqlQuery<T>(query.Session, query.Entity, query.Filters.Append(filter).ToList(), null);
    }

    /// <summary>Compares timestamps in UTC, as the server does once the driver has sent them.</summary>
    private class UtcComparisons : ExpressionVisitor
    {
        protected override Expression VisitBinary(BinaryExpression node)
        {
            var compares = node.NodeType is ExpressionType.Equal or ExpressionType.NotEqual or ExpressionType.LessThan
                or ExpressionType.LessThanOrEqual or ExpressionType.GreaterThan or ExpressionType.GreaterThanOrEqual;
            if (!compares || (node.Left.Type != typeof(DateTime) && node.Left.Type != typeof(DateTime?)) || node.Left.Type != node.Right.Type)
                return base.VisitBinary(node);
            var utc = typeof(Store).GetMethod(nameof(Store.Utc), BindingFlags.Static | BindingFlags.NonPublic, new[] { node.Left.Type })!;
            return Expression.MakeBinary(node.NodeType, Expression.Call(utc, Visit(node.Left)), Expression.Call(utc, Visit(node.Right)),
                                         node.IsLiftedToNull, node.Method);
        }
    }

    public static CqlQuery<TResult> Select<T, TResult>(this CqlQuery<T> query, Expression<Func<T, TResult>> selector)
    {
        if (query.Projection != null) throw new NotSupportedException("Select after Select is not supported");
        return new CqlQuery<TResult>(query.Session, query.Entity, query.Filters, selector);
    }

    public static CqlQuerySingleElement<T> FirstOrDefault<T>(this CqlQuery<T> query) => new(query);

    /// <summary>Filtering on any column is allowed by the stand-in, so this keeps the query as is.</summary>
    public static CqlQuery<T> AllowFiltering<T>(this CqlQuery<T> query) => query;

    /// <summary>An UPDATE setting the members assigned in the Select on the rows the Where matches.</summary>
    public static CqlUpdate Update<T>(this CqlQuery<T> query)
    {
        if (query.Projection is not { Body: MemberInitExpression init } projection)
            throw new InvalidQueryException("Update needs a Select(x => new T { ... }) naming the columns to set");
        var target = EntityMapping.For(init.Type);
        var sets = init.Bindings.OfType<MemberAssignment>()
            .Select(b => (target.ColumnOf(b.Member),
                          Expression.Lambda(Expression.Convert(b.Expression, typeof(object)), projection.Parameters).Compile()))
            .ToList();
        return new CqlUpdate(query.Session, query.Entity.TableName, (_, rows) => query.Matching(rows), sets.Select(s => (s.Item1, (Delegate)s.Item2)).ToList());
    }
}
