// Stand-in for the CassandraCSharpDriver package: UDT mappings (namespace Cassandra), the Mapper
// (Cassandra.Mapping) and the mapping attributes (Cassandra.Mapping.Attributes) that the project's
// ScyllaDB models carry. Rows come from the in-process store (Store.cs).
using System.Linq.Expressions;
using System.Reflection;

namespace Cassandra
{
    /// <summary>Maps a .NET class to a user-defined type; properties not mapped keep their names.</summary>
    public abstract class UdtMap
    {
        internal Type NetType { get; }
        internal string UdtName { get; }
        internal Dictionary<string, string> Fields { get; } = new();
        protected UdtMap(Type netType, string? udtName) { NetType = netType; UdtName = udtName ?? netType.Name.ToLowerInvariant(); }

        public static UdtMap<T> For<T>(string? udtName = null) => new(udtName);
    }

    public class UdtMap<T> : UdtMap
    {
        internal UdtMap(string? udtName) : base(typeof(T), udtName) { }

        public UdtMap<T> Map<TProperty>(Expression<Func<T, TProperty>> property, string fieldName)
        {
            var body = property.Body is UnaryExpression u ? u.Operand : property.Body;
            if (body is not MemberExpression { Member: PropertyInfo info })
                throw new ArgumentException("Expected a property of " + typeof(T).Name, nameof(property));
            Fields[info.Name] = fieldName;
            return this;
        }
    }

    public class UdtMappingDefinitions
    {
        internal Dictionary<Type, UdtMap> Maps { get; } = new();
        public void Define(params UdtMap[] maps)
        {
            lock (Maps)
                foreach (var map in maps) Maps[map.NetType] = map;
        }
    }
}

namespace Cassandra.Mapping
{
    public class Mapper
    {
        private readonly ISession _session;
        public Mapper(ISession session) => _session = session;

        /// <summary>Runs a CQL SELECT and maps each row to T by T's column names.</summary>
        public Task<IEnumerable<T>> FetchAsync<T>(string cql, params object[] args) => Completed.Run<IEnumerable<T>>(() =>
        {
            var command = Cql.Parse(cql);
            // Only a complete SELECT is accepted here; the real Mapper also takes a fragment such
            // as a bare WHERE clause and adds the SELECT ... FROM part from T's mapping itself.
            if (command is not CqlSelect)
                throw new InvalidQueryException("Fetch expects a SELECT statement");
            var session = (Session)_session;
            var rows = command.Run(session, args ?? Array.Empty<object>());
            var mapping = EntityMapping.For(typeof(T));
            return rows.Select(r => (T)mapping.FromRow(r.Values, session)).ToList();
        });
    }
}

namespace Cassandra.Mapping.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class TableAttribute : Attribute
    {
        public string Name { get; }
        public TableAttribute(string name) => Name = name;
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ColumnAttribute : Attribute
    {
        public string Name { get; }
        public ColumnAttribute(string name) => Name = name;
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class PartitionKeyAttribute : Attribute
    {
        public int Index { get; }
        public PartitionKeyAttribute(int index = 0) => Index = index;
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ClusteringKeyAttribute : Attribute
    {
        public int Index { get; }
        public ClusteringKeyAttribute(int index = 0) => Index = index;
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class FrozenAttribute : Attribute { }
}
