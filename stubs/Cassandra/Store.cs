// Stand-in for a ScyllaDB server's storage, used by the CassandraCSharpDriver stand-in. Each table
// is one JSON file, <data>/<keyspace>/<table>.json, holding an array of rows keyed by CQL column
// name (format in the README). Every statement reads the file and every change writes it back, so
// separate processes see the same rows. Also maps .NET classes to rows (EntityMapping).
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Cassandra;

internal static class Store
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions ReadOptions = new() { NumberHandling = JsonNumberHandling.AllowReadingFromString };
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    /// <summary>Key columns of the tables whose models have been mapped, by table name.</summary>
    internal static readonly ConcurrentDictionary<string, string[]> KnownKeys = new();

    internal static string DataRoot
    {
        get
        {
            var folder = Environment.GetEnvironmentVariable("SCYLLA_STANDIN_DATA");
            return string.IsNullOrEmpty(folder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "scylla-standin")
                : folder;
        }
    }

    internal static string KeyspacePath(string keyspace) => Path.Combine(DataRoot, keyspace);

    private static string TablePath(string keyspace, string table) => Path.Combine(KeyspacePath(keyspace), table + ".json");

    /// <summary>The table's rows; a missing file is an empty table.</summary>
    internal static List<JsonObject> Read(string keyspace, string table)
    {
        lock (Gate) return Load(TablePath(keyspace, table));
    }

    /// <summary>Reads the table, lets change alter the rows, and writes them back.</summary>
    internal static void Change(string keyspace, string table, Action<List<JsonObject>> change)
    {
        lock (Gate)
        {
            var path = TablePath(keyspace, table);
            Directory.CreateDirectory(KeyspacePath(keyspace));
            using var _ = LockKeyspace(keyspace);
            var rows = Load(path);
            change(rows);
            var temp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, new JsonArray(rows.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString(WriteOptions));
            Retry(() => File.Move(temp, path, true));
        }
    }

    private static List<JsonObject> Load(string path)
    {
        if (!File.Exists(path)) return new List<JsonObject>();
        string text = "";
        Retry(() => text = File.ReadAllText(path));
        if (string.IsNullOrWhiteSpace(text)) return new List<JsonObject>();
        var array = JsonNode.Parse(text) as JsonArray
                    ?? throw new InvalidQueryException($"{path} does not hold a JSON array of rows");
        return array.Select(n => n as JsonObject ?? throw new InvalidQueryException($"{path} holds a row that is not a JSON object"))
                    .Select(r => (JsonObject)r.DeepClone()).ToList();
    }

    /// <summary>Keeps another process (the Hub or the Worker) from changing the keyspace meanwhile.</summary>
    private static FileStream LockKeyspace(string keyspace)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return new FileStream(Path.Combine(KeyspacePath(keyspace), ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 400) { Thread.Sleep(25); }
        }
    }

    /// <summary>Another process may be replacing the file at the same moment.</summary>
    private static void Retry(Action action)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { action(); return; }
            catch (IOException) when (attempt < 10) { Thread.Sleep(30); }
        }
    }

    /// <summary>Writes a row as CQL INSERT does: the row with the same key takes the given columns.</summary>
    internal static void Upsert(List<JsonObject> rows, JsonObject row, string[] keyColumns)
    {
        // The server rejects an INSERT missing a primary key column. Here a missing key value
        // matches rows that also lack it, and with no key columns known the whole row serves as
        // the key.
        if (keyColumns.Length == 0) keyColumns = row.Select(p => p.Key).ToArray();
        var existing = rows.FirstOrDefault(r => keyColumns.All(k => ValuesEqual(r[k], row[k])));
        if (existing == null) rows.Add(existing = new JsonObject());
        foreach (var (column, value) in row.ToList()) Set(existing, column, value);
    }

    /// <summary>Sets a column; null removes it, as a CQL null leaves no value.</summary>
    internal static void Set(JsonObject row, string column, JsonNode? value)
    {
        if (value == null) row.Remove(column);
        else row[column] = value.DeepClone();
    }

    /// <summary>
    /// The server takes keys from the table's schema. Without a mapped model, this stub guesses
    /// them from columns ending in _id.
    /// </summary>
    internal static string[] KeysFor(string table, IEnumerable<string> columns) =>
        KnownKeys.TryGetValue(table, out var keys) ? keys : columns.Where(c => c.EndsWith("_id")).ToArray();

    internal static bool ValuesEqual(JsonNode? a, JsonNode? b) => Compare(a, b) == 0;

    /// <summary>Orders two stored values: numbers by value, uuids and timestamps by what they stand for.</summary>
    internal static int? Compare(JsonNode? a, JsonNode? b)
    {
        if (a == null || b == null) return a == null && b == null ? 0 : null;
        // The server orders by each column's declared type. Lacking a schema, this stub goes by
        // the text, so text values shaped like uuids or timestamps are ordered as uuids or times.
        if (a is JsonValue va && b is JsonValue vb)
        {
            if (va.GetValueKind() == JsonValueKind.Number && vb.GetValueKind() == JsonValueKind.Number)
                return Number(va).CompareTo(Number(vb));
            if (va.GetValueKind() == JsonValueKind.String && vb.GetValueKind() == JsonValueKind.String)
            {
                string sa = va.GetValue<string>(), sb = vb.GetValue<string>();
                if (Guid.TryParse(sa, out var ga) && Guid.TryParse(sb, out var gb)) return ga.CompareTo(gb);
                if (TryTimestamp(sa, out var ta) && TryTimestamp(sb, out var tb)) return ta.CompareTo(tb);
                return string.CompareOrdinal(sa, sb);
            }
        }
        // Values of differing kinds, such as a number and a string, are unordered, so a condition
        // on them matches no row. The server rejects such a query instead.
        return JsonNode.DeepEquals(a, b) ? 0 : null;
    }

    private static decimal Number(JsonValue value) =>
        decimal.Parse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture);

    private static bool TryTimestamp(string text, out DateTimeOffset value)
    {
        value = default;
        return text.Length >= 10 && char.IsDigit(text[0]) && text[4] == '-'
               && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value);
    }

    /// <summary>A .NET value as it is stored in a row.</summary>
    internal static JsonNode? ToJson(object? value, Session? session)
    {
        switch (value)
        {
            case null: return null;
            case JsonNode node: return node.DeepClone();
            case string s: return JsonValue.Create(s);
            case Guid g: return JsonValue.Create(g.ToString("D"));
            case DateTime d: return JsonValue.Create(Utc(d).ToString(TimestampFormat, CultureInfo.InvariantCulture));
            case DateTimeOffset o: return JsonValue.Create(o.UtcDateTime.ToString(TimestampFormat, CultureInfo.InvariantCulture));
            case bool b: return JsonValue.Create(b);
            case Enum e: return JsonValue.Create(e.ToString());
            case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                return JsonSerializer.SerializeToNode(value);
            case ITuple tuple:
                var items = new JsonArray();
                for (var i = 0; i < tuple.Length; i++) items.Add(ToJson(tuple[i], session));
                return items;
            case IDictionary map:
                var obj = new JsonObject();
                foreach (DictionaryEntry entry in map)
                    obj[ToJson(entry.Key, session) is JsonValue k && k.TryGetValue<string>(out var key) ? key : entry.Key.ToString()!] = ToJson(entry.Value, session);
                return obj;
            case IEnumerable list:
                var array = new JsonArray();
                foreach (var item in list) array.Add(ToJson(item, session));
                return array;
            default:
                var udt = new JsonObject();
                foreach (var property in UdtProperties(value.GetType()))
                    udt[UdtField(property, session)] = ToJson(property.GetValue(value), session);
                return udt;
        }
    }

    /// <summary>A stored value read back as the given .NET type.</summary>
    internal static object? FromJson(JsonNode? node, Type type, Session? session)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        if (node == null) return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
        if (underlying != null) return FromJson(node, underlying, session);
        if (type == typeof(object) || typeof(JsonNode).IsAssignableFrom(type)) return node.DeepClone();
        if (type == typeof(string))
            return node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : node.ToJsonString();
        if (type == typeof(Guid)) return Guid.Parse(node.GetValue<string>());
        if (type == typeof(DateTime))
            return DateTime.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        if (type == typeof(DateTimeOffset))
            return DateTimeOffset.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
        if (type.IsEnum) return Enum.Parse(type, node.GetValue<string>(), true);
        if (type.IsPrimitive || type == typeof(decimal)) return node.Deserialize(type, ReadOptions);

        if (typeof(ITuple).IsAssignableFrom(type) && type.IsGenericType)
        {
            var parts = type.GetGenericArguments();
            var items = node.AsArray();
            return Activator.CreateInstance(type, parts.Select((t, i) => i < items.Count ? FromJson(items[i], t, session) : null).ToArray());
        }
        if (type.IsArray)
        {
            var element = type.GetElementType()!;
            var items = node.AsArray();
            var array = Array.CreateInstance(element, items.Count);
            for (var i = 0; i < items.Count; i++) array.SetValue(FromJson(items[i], element, session), i);
            return array;
        }
        var dictionary = GenericInterface(type, typeof(IDictionary<,>)) ?? GenericInterface(type, typeof(IReadOnlyDictionary<,>));
        if (dictionary != null)
        {
            var args = dictionary.GetGenericArguments();
            var map = (IDictionary)Activator.CreateInstance(type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(args) : type)!;
            foreach (var (key, value) in node.AsObject())
                map[FromJson(JsonValue.Create(key), args[0], session)!] = FromJson(value, args[1], session);
            return map;
        }
        var enumerable = GenericInterface(type, typeof(IEnumerable<>));
        if (enumerable != null)
        {
            var element = enumerable.GetGenericArguments()[0];
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element))!;
            foreach (var item in node.AsArray()) list.Add(FromJson(item, element, session));
            if (type.IsAssignableFrom(list.GetType())) return list;
            if (type.IsInterface) return Activator.CreateInstance(typeof(HashSet<>).MakeGenericType(element), list);
            return Activator.CreateInstance(type, list);
        }

        var instance = Activator.CreateInstance(type)!;
        var fields = node.AsObject();
        foreach (var property in UdtProperties(type))
            if (Lookup(fields, UdtField(property, session), out var value))
                property.SetValue(instance, FromJson(value, property.PropertyType, session));
        return instance;
    }

    /// <summary>
    /// A column or field by exact name, else ignoring case as CQL does for unquoted names, else
    /// ignoring underscores too (a UDT property that no map names, e.g. IsDeleted for is_deleted).
    /// </summary>
    internal static bool Lookup(JsonObject row, string name, out JsonNode? value)
    {
        if (row.TryGetPropertyValue(name, out value)) return true;
        // The server keeps quoted names case-sensitive. These fallbacks also match names that
        // differ only in case or underscores, so distinct columns such as "Id" and id can be taken
        // for each other.
        foreach (var (key, node) in row)
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) { value = node; return true; }
        foreach (var (key, node) in row)
            if (string.Equals(key.Replace("_", ""), name.Replace("_", ""), StringComparison.OrdinalIgnoreCase)) { value = node; return true; }
        return false;
    }

    /// <summary>A timestamp as the server compares it: in UTC, an unspecified kind taken as UTC.</summary>
    internal static DateTime Utc(DateTime value) =>
        value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    internal static DateTime? Utc(DateTime? value) => value == null ? null : Utc(value.Value);

    private static Type? GenericInterface(Type type, Type definition) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == definition ? type
        : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == definition);

    private static IEnumerable<PropertyInfo> UdtProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

    private static string UdtField(PropertyInfo property, Session? session)
    {
        if (session != null)
            lock (session.UserDefinedTypes.Maps)
                if (session.UserDefinedTypes.Maps.TryGetValue(property.ReflectedType!, out var map) && map.Fields.TryGetValue(property.Name, out var field))
                    return field;
        return property.Name;
    }
}

/// <summary>How a model class maps to a table: its name, its columns and its key.</summary>
internal class EntityMapping
{
    private static readonly ConcurrentDictionary<Type, EntityMapping> Cache = new();

    public Type Type { get; }
    public string TableName { get; }
    public List<(PropertyInfo Property, string Column)> Columns { get; } = new();
    public string[] KeyColumns { get; }
    private bool IsScalar => Type == typeof(string) || Type.IsValueType;

    private EntityMapping(Type type)
    {
        Type = type;
        TableName = type.GetCustomAttribute<Mapping.Attributes.TableAttribute>()?.Name
                    ?? type.GetCustomAttribute<Data.Linq.TableAttribute>()?.Name
                    ?? type.Name;
        if (IsScalar) { KeyColumns = Array.Empty<string>(); return; }
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            Columns.Add((property, property.GetCustomAttribute<Mapping.Attributes.ColumnAttribute>()?.Name
                                   ?? property.GetCustomAttribute<Data.Linq.ColumnAttribute>()?.Name
                                   ?? property.Name));
        var partition = Columns.Select(c => (c.Column, Index: c.Property.GetCustomAttribute<Mapping.Attributes.PartitionKeyAttribute>()?.Index))
                               .Where(c => c.Index != null).OrderBy(c => c.Index).Select(c => c.Column);
        var clustering = Columns.Select(c => (c.Column, Index: c.Property.GetCustomAttribute<Mapping.Attributes.ClusteringKeyAttribute>()?.Index))
                                .Where(c => c.Index != null).OrderBy(c => c.Index).Select(c => c.Column);
        KeyColumns = partition.Concat(clustering).ToArray();
        if (KeyColumns.Length == 0) KeyColumns = Columns.Select(c => c.Column).Where(c => c.EndsWith("_id")).ToArray();
        if (type.GetCustomAttribute<Mapping.Attributes.TableAttribute>() != null || type.GetCustomAttribute<Data.Linq.TableAttribute>() != null)
            Store.KnownKeys[TableName] = KeyColumns;
    }

    public static EntityMapping For(Type type) => Cache.GetOrAdd(type, t => new EntityMapping(t));

    public string ColumnOf(MemberInfo member) =>
        Columns.FirstOrDefault(c => c.Property.Name == member.Name).Column
        ?? throw new InvalidQueryException($"{member.Name} is not a column of {TableName}");

    public JsonObject ToRow(object entity, Session session)
    {
        var row = new JsonObject();
        foreach (var (property, column) in Columns) row[column] = Store.ToJson(property.GetValue(entity), session);
        return row;
    }

    public object FromRow(JsonObject row, Session session)
    {
        if (IsScalar) return Store.FromJson(row.FirstOrDefault().Value, Type, session)!;
        var entity = Activator.CreateInstance(Type)!;
        foreach (var (property, column) in Columns)
            if (Store.Lookup(row, column, out var value))
                property.SetValue(entity, Store.FromJson(value, property.PropertyType, session));
        return entity;
    }
}
