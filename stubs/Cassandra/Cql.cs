// Stand-in for a ScyllaDB server's CQL front end, used by the CassandraCSharpDriver stand-in. It
// parses and runs the statement forms the project sends:
//   SELECT (cols | *) FROM t [WHERE c op v [AND ...]] [ALLOW FILTERING]
//   INSERT INTO t (cols) VALUES (vals)
//   UPDATE t SET c = v[, ...] WHERE c op v [AND ...]
//   DELETE FROM t WHERE c op v [AND ...]
// where op is =, <, >, <= or >= and v is a ? marker or a literal ('text', number, true, false,
// null, uuid). Anything else is answered with SyntaxError, as the server would.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cassandra;

internal abstract class CqlCommandText
{
    public string? Keyspace;
    public string Table = "";
    public int Markers;
    public List<(string Column, string Op, Term Value)> Where = new();

    public RowSet Run(Session session, object[] values)
    {
        if (values.Length != Markers)
            throw new InvalidQueryException($"Invalid amount of bind variables: expected {Markers}, got {values.Length}");
        return Run(session, values.Select(v => Store.ToJson(v, session)).ToArray());
    }

    protected abstract RowSet Run(Session session, JsonNode?[] values);

    protected string KeyspaceOf(Session session) => Keyspace ?? session.Keyspace;

    protected bool Matches(JsonObject row, JsonNode?[] values) => Where.All(w =>
    {
        Store.Lookup(row, w.Column, out var stored);
        var order = Store.Compare(stored, w.Value.Resolve(values));
        return order != null && w.Op switch
        {
            "=" => order == 0, "<" => order < 0, ">" => order > 0, "<=" => order <= 0, _ => order >= 0,
        };
    });
}

/// <summary>A value in a statement: a literal, or the n-th ? marker.</summary>
internal record Term(JsonNode? Literal, int Marker = -1)
{
    public JsonNode? Resolve(JsonNode?[] values) => Marker >= 0 ? values[Marker] : Literal;
}

internal class CqlSelect : CqlCommandText
{
    public List<string>? Columns; // null for *

    protected override RowSet Run(Session session, JsonNode?[] values)
    {
        var rows = Store.Read(KeyspaceOf(session), Table).Where(r => Matches(r, values)).ToList();
        var columns = Columns ?? rows.SelectMany(r => r.Select(p => p.Key)).Distinct().ToList();
        return new RowSet(rows.Select(r =>
        {
            var picked = new JsonObject();
            foreach (var column in columns)
                if (Store.Lookup(r, column, out var value)) picked[column] = value?.DeepClone();
            return new Row(picked, session);
        }).ToList());
    }
}

internal class CqlInsertText : CqlCommandText
{
    public List<(string Column, Term Value)> Values = new();

    protected override RowSet Run(Session session, JsonNode?[] values)
    {
        var row = new JsonObject();
        foreach (var (column, term) in Values) row[column] = term.Resolve(values)?.DeepClone();
        Store.Change(KeyspaceOf(session), Table, rows => Store.Upsert(rows, row, Store.KeysFor(Table, row.Select(p => p.Key))));
        return RowSet.Empty;
    }
}

internal class CqlUpdateText : CqlCommandText
{
    public List<(string Column, Term Value)> Sets = new();

    protected override RowSet Run(Session session, JsonNode?[] values)
    {
        Store.Change(KeyspaceOf(session), Table, rows =>
        {
            var matching = rows.Where(r => Matches(r, values)).ToList();
            // Any column and any comparison may name the rows here, and a range condition that
            // matches nothing writes nothing; ScyllaDB requires the full primary key, with
            // equality on the partition key, for an UPDATE.
            if (matching.Count == 0 && Where.All(w => w.Op == "="))
            {
                // CQL UPDATE writes the row named by its key even when it does not exist yet.
                var row = new JsonObject();
                foreach (var w in Where) Store.Set(row, w.Column, w.Value.Resolve(values));
                rows.Add(row);
                matching.Add(row);
            }
            foreach (var row in matching)
                foreach (var (column, term) in Sets)
                    Store.Set(row, column, term.Resolve(values));
        });
        return RowSet.Empty;
    }
}

internal class CqlDeleteText : CqlCommandText
{
    protected override RowSet Run(Session session, JsonNode?[] values)
    {
        // Every row that satisfies the conditions is removed, whatever columns they use; ScyllaDB
        // requires the partition key to be restricted in a DELETE.
        Store.Change(KeyspaceOf(session), Table, rows => rows.RemoveAll(r => Matches(r, values)));
        return RowSet.Empty;
    }
}

internal static class Cql
{
    private static readonly Regex TokenPattern = new(
        @"\s*(?:(?<uuid>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})(?![\w-])" +
        @"|(?<number>-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)(?![\w.])" +
        @"|(?<string>'(?:[^']|'')*')" +
        @"|(?<quoted>""(?:[^""]|"""")+"")" +
        @"|(?<word>[A-Za-z_]\w*)" +
        @"|(?<symbol><=|>=|[(),=<>*?;.]))",
        RegexOptions.Compiled);

    public static CqlCommandText Parse(string cql) => new Parser(cql).Statement();

    private class Parser
    {
        private readonly List<(string Kind, string Text)> _tokens = new();
        private int _at;
        private readonly string _cql;
        private CqlCommandText _command = null!;

        public Parser(string cql)
        {
            _cql = cql ?? "";
            var position = 0;
            while (position < _cql.Length)
            {
                if (char.IsWhiteSpace(_cql[position])) { position++; continue; }
                var match = TokenPattern.Match(_cql, position);
                if (!match.Success || match.Index != position) throw Error($"unexpected character at '{_cql[position..]}'");
                var kind = new[] { "uuid", "number", "string", "quoted", "word", "symbol" }.First(k => match.Groups[k].Success);
                _tokens.Add((kind, match.Groups[kind].Value));
                position += match.Length;
            }
        }

        private SyntaxError Error(string detail) => new($"line 1: no viable alternative in \"{_cql}\": {detail}");

        private string? Peek => _at < _tokens.Count ? _tokens[_at].Text : null;

        private bool Accept(string text)
        {
            if (Peek == null || !string.Equals(Peek, text, StringComparison.OrdinalIgnoreCase)) return false;
            _at++;
            return true;
        }

        private void Expect(string text)
        {
            if (!Accept(text)) throw Error($"expected {text} at {Peek ?? "end of input"}");
        }

        /// <summary>A table or column name; unquoted names are lower-cased, as CQL does.</summary>
        private string Name()
        {
            if (_at >= _tokens.Count) throw Error("expected a name at end of input");
            var (kind, text) = _tokens[_at++];
            if (kind == "word") return text.ToLowerInvariant();
            if (kind == "quoted") return text[1..^1].Replace("\"\"", "\"");
            throw Error($"expected a name at {text}");
        }

        private void TableName()
        {
            var name = Name();
            if (Accept(".")) { _command.Keyspace = name; name = Name(); }
            _command.Table = name;
        }

        private Term Value()
        {
            if (_at >= _tokens.Count) throw Error("expected a value at end of input");
            var (kind, text) = _tokens[_at++];
            switch (kind)
            {
                case "symbol" when text == "?": return new Term(null, _command.Markers++);
                case "string": return new Term(JsonValue.Create(text[1..^1].Replace("''", "'")));
                case "uuid": return new Term(JsonValue.Create(text.ToLowerInvariant()));
                case "number": return new Term(JsonValue.Create(decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)));
                case "word" when text.Equals("true", StringComparison.OrdinalIgnoreCase): return new Term(JsonValue.Create(true));
                case "word" when text.Equals("false", StringComparison.OrdinalIgnoreCase): return new Term(JsonValue.Create(false));
                case "word" when text.Equals("null", StringComparison.OrdinalIgnoreCase): return new Term(null);
                default: throw Error($"expected a value at {text}");
            }
        }

        private void WhereClause(bool required)
        {
            if (!Accept("WHERE"))
            {
                if (required) throw Error($"expected WHERE at {Peek ?? "end of input"}");
                return;
            }
            do
            {
                var column = Name();
                var op = Peek;
                if (op is not ("=" or "<" or ">" or "<=" or ">=")) throw Error($"expected a comparison at {op ?? "end of input"}");
                _at++;
                _command.Where.Add((column, op, Value()));
            } while (Accept("AND"));
        }

        public CqlCommandText Statement()
        {
            if (Accept("SELECT"))
            {
                var select = new CqlSelect();
                _command = select;
                if (!Accept("*"))
                {
                    select.Columns = new List<string> { Name() };
                    while (Accept(",")) select.Columns.Add(Name());
                }
                Expect("FROM");
                TableName();
                WhereClause(false);
                // ALLOW FILTERING is optional here for any WHERE clause; ScyllaDB rejects
                // filtering on a column outside the primary key unless the statement ends with
                // ALLOW FILTERING.
                if (Accept("ALLOW")) Expect("FILTERING");
            }
            else if (Accept("INSERT"))
            {
                var insert = new CqlInsertText();
                _command = insert;
                Expect("INTO");
                TableName();
                Expect("(");
                var columns = new List<string> { Name() };
                while (Accept(",")) columns.Add(Name());
                Expect(")");
                Expect("VALUES");
                Expect("(");
                var values = new List<Term> { Value() };
                while (Accept(",")) values.Add(Value());
                Expect(")");
                if (columns.Count != values.Count) throw new InvalidQueryException("Unmatched column names/values");
                insert.Values = columns.Zip(values).ToList();
            }
            else if (Accept("UPDATE"))
            {
                var update = new CqlUpdateText();
                _command = update;
                TableName();
                Expect("SET");
                do
                {
                    var column = Name();
                    Expect("=");
                    update.Sets.Add((column, Value()));
                } while (Accept(","));
                WhereClause(true);
            }
            else if (Accept("DELETE"))
            {
                _command = new CqlDeleteText();
                Expect("FROM");
                TableName();
                WhereClause(true);
            }
            else throw Error($"unknown statement at {Peek ?? "end of input"}");
            Accept(";");
            if (_at < _tokens.Count) throw Error($"unexpected {Peek}");
            return _command;
        }
    }
}
