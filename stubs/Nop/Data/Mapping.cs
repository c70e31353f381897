// Stand-in for nopCommerce's data mapping (table names, columns, linq2db mapping schema) (nopCommerce is not available here).
using System.Collections.Concurrent;
using System.Reflection;
using LinqToDB.Mapping;
using Nop.Core;

namespace Nop.Data.Mapping;

/// <summary>Table and column names a plug-in gives its entities.</summary>
public interface INameCompatibility
{
    Dictionary<Type, string> TableNames { get; }
    Dictionary<(Type, string), string> ColumnName { get; }
}

/// <summary>Names of tables and columns: those of the registered <see cref="INameCompatibility"/>s, else the class and property names.</summary>
public static class NameCompatibilityManager
{
    private static readonly ConcurrentDictionary<Type, string> _tableNames = new();
    private static readonly ConcurrentDictionary<(Type, string), string> _columnNames = new();

    /// <summary>Takes the names of every <see cref="INameCompatibility"/> class in the assembly.</summary>
    public static void Register(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
        {
            var names = (INameCompatibility)Activator.CreateInstance(type);
            foreach (var (entity, table) in names.TableNames)
                _tableNames[entity] = table;
            foreach (var (key, column) in names.ColumnName)
                _columnNames[key] = column;
        }
    }

    public static string GetTableName(Type type) => _tableNames.TryGetValue(type, out var name) ? name : type.Name;

    public static string GetColumnName(Type type, string propertyName) =>
        _columnNames.TryGetValue((type, propertyName), out var name) ? name : propertyName;
}

/// <summary>Which properties are columns, and the linq2db mapping built from the same rule.</summary>
public static class NopMappingSchema
{
    private static readonly HashSet<Type> _columnTypes =
    [
        typeof(int), typeof(long), typeof(short), typeof(byte), typeof(bool), typeof(decimal), typeof(double), typeof(float),
        typeof(string), typeof(DateTime), typeof(DateTimeOffset), typeof(Guid), typeof(byte[])
    ];

    private static readonly object _lock = new();
    private static readonly HashSet<Type> _mapped = [];

    public static MappingSchema MappingSchema { get; } = new();

    /// <summary>Public read/write properties of a column type; enum wrappers and other types have no column.</summary>
    public static IEnumerable<PropertyInfo> GetColumnProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && _columnTypes.Contains(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType))
            .OrderBy(p => p.Name == nameof(BaseEntity.Id) ? 0 : 1);

    public static bool IsNullable(PropertyInfo property) =>
        !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null;

    /// <summary>Maps the entity types not mapped yet (table name and one column per column property).</summary>
    public static void Map(IEnumerable<Type> entityTypes)
    {
        lock (_lock)
        {
            var types = entityTypes.Where(_mapped.Add).ToList();
            if (types.Count == 0)
                return;

            var builder = new FluentMappingBuilder(MappingSchema);
            foreach (var type in types)
            {
                builder.HasAttribute(type, new TableAttribute(NameCompatibilityManager.GetTableName(type)) { IsColumnAttributeRequired = true });
                foreach (var property in GetColumnProperties(type))
                {
                    var isId = property.Name == nameof(BaseEntity.Id);
                    builder.HasAttribute(property, new ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name))
                    {
                        IsPrimaryKey = isId, IsIdentity = isId, CanBeNull = IsNullable(property)
                    });
                }
            }
            builder.Build();
        }
    }
}
