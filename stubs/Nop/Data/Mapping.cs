// Stand-in for nopCommerce (not the real framework): table/column naming and the convention-based linq2db mapping.
using System.Collections.Concurrent;
using System.Reflection;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Nop.Core;
using Nop.Core.Infrastructure;

namespace Nop.Data.Mapping;

/// <summary>Maps entity types (and their properties) to table (and column) names other than their own names.</summary>
public interface INameCompatibility
{
    Dictionary<Type, string> TableNames { get; }
    Dictionary<(Type, string), string> ColumnName { get; }
}

public static class NameCompatibilityManager
{
    private static readonly ConcurrentDictionary<Assembly, INameCompatibility[]> _byAssembly = new();

    // The INameCompatibility implementations of the Nop-based assemblies and of the entity's own assembly.
    private static IEnumerable<INameCompatibility> CompatibilitiesFor(Type type) => NopAssemblies.All.Append(type.Assembly).Distinct()
        .SelectMany(assembly => _byAssembly.GetOrAdd(assembly, found => found.GetTypes()
            .Where(candidate => typeof(INameCompatibility).IsAssignableFrom(candidate) && candidate.IsClass && !candidate.IsAbstract)
            .Select(candidate => (INameCompatibility)Activator.CreateInstance(candidate))
            .ToArray()));

    public static string GetTableName(Type type)
    {
        foreach (var compatibility in CompatibilitiesFor(type))
        {
            if (compatibility.TableNames.TryGetValue(type, out var name))
                return name;
        }

        return type.Name;
    }

    public static string GetColumnName(Type type, string propertyName)
    {
        foreach (var compatibility in CompatibilitiesFor(type))
        {
            if (compatibility.ColumnName.TryGetValue((type, propertyName), out var name))
                return name;
        }

        return propertyName;
    }
}

/// <summary>Which entity properties are columns: public read/write properties of a simple type (enums excluded).</summary>
internal static class EntityConventions
{
    private static readonly HashSet<Type> _simpleTypes =
    [
        typeof(int), typeof(long), typeof(short), typeof(byte), typeof(bool), typeof(string), typeof(decimal),
        typeof(double), typeof(float), typeof(DateTime), typeof(Guid), typeof(byte[])
    ];

    public static bool IsSimple(Type type) => _simpleTypes.Contains(Nullable.GetUnderlyingType(type) ?? type);

    public static IEnumerable<PropertyInfo> ColumnProperties(Type entityType) => entityType
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0
            && property.GetSetMethod() != null && IsSimple(property.PropertyType));
}

/// <summary>The mapping schema every stand-in data connection uses.</summary>
public static class NopMappingSchema
{
    public static MappingSchema Instance { get; } = Create();

    private static MappingSchema Create()
    {
        var schema = new MappingSchema("NopStandIn");
        schema.AddMetadataReader(new ConventionMetadataReader());
        return schema;
    }

    // Table = NameCompatibilityManager name; columns = the convention properties; Id = identity primary key.
    private sealed class ConventionMetadataReader : IMetadataReader
    {
        private static bool IsEntity(Type type) => typeof(BaseEntity).IsAssignableFrom(type) && !type.IsAbstract;

        public MappingAttribute[] GetAttributes(Type type)
        {
            if (!IsEntity(type))
                return [];

            return [new TableAttribute(NameCompatibilityManager.GetTableName(type)) { IsColumnAttributeRequired = true }];
        }

        /// <summary>
        /// Column metadata comes from conventions in this stub: names from
        /// NameCompatibilityManager, nullability from the property type, and Id always an identity
        /// primary key. nopCommerce's reader takes each column's definition from the table TableFor
        /// builds, so a NopEntityBuilder's types, lengths and nullability shape the mapping there
        /// but not here.
        /// </summary>
        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
        {
            if (!IsEntity(type) || memberInfo is not PropertyInfo property)
                return [];

            if (property.Name == nameof(BaseEntity.Id))
                return [new ColumnAttribute(nameof(BaseEntity.Id)) { IsPrimaryKey = true, IsIdentity = true, CanBeNull = false }];

            if (!EntityConventions.ColumnProperties(type).Any(column => column.Name == property.Name))
                return [];

            var nullable = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null;
            return [new ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name)) { CanBeNull = nullable }];
        }

        public MemberInfo[] GetDynamicColumns(Type type) => [];

        public string GetObjectID() => "." + nameof(ConventionMetadataReader) + ".";
    }
}
