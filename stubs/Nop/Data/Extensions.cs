// Stand-in for nopCommerce (not the real framework): TableFor<TEntity>(), the convention-built CREATE TABLE of an entity.
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Extensions;

public static class FluentMigratorExtensions
{
    /// <summary>
    /// Creates the entity's table: the columns of its NopEntityBuilder (if any) first, then an int identity "Id"
    /// primary key and a column for every other convention property.
    /// </summary>
    public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
    {
        var table = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(typeof(TEntity)));

        // This stub looks for the builder only in the entity's own assembly, and the first match
        // wins; nopCommerce finds it through its type finder across the application's assemblies.
        var builderType = typeof(TEntity).Assembly.GetTypes()
            .FirstOrDefault(type => !type.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(type));
        if (builderType != null)
            ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);

        var columns = table.Expression.Columns;
        bool defined(string name) => columns.Any(column => string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase));

        if (!defined(nameof(BaseEntity.Id)))
        {
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            var id = columns[^1];
            columns.RemoveAt(columns.Count - 1);
            columns.Insert(0, id);
        }

        foreach (var property in EntityConventions.ColumnProperties(typeof(TEntity)))
        {
            var name = NameCompatibilityManager.GetColumnName(typeof(TEntity), property.Name);
            if (defined(name))
                continue;

            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var column = table.WithColumn(name);
            var typed = type switch
            {
                _ when type == typeof(int) => column.AsInt32(),
                _ when type == typeof(long) => column.AsInt64(),
                _ when type == typeof(short) => column.AsInt16(),
                _ when type == typeof(byte) => column.AsByte(),
                _ when type == typeof(bool) => column.AsBoolean(),
                _ when type == typeof(decimal) => column.AsDecimal(18, 4),
                _ when type == typeof(double) => column.AsDouble(),
                _ when type == typeof(float) => column.AsFloat(),
                _ when type == typeof(DateTime) => column.AsDateTime2(),
                _ when type == typeof(Guid) => column.AsGuid(),
                _ when type == typeof(byte[]) => column.AsBinary(int.MaxValue),
                _ => column.AsString(int.MaxValue)
            };

            if (type == typeof(string) || type == typeof(byte[]) || Nullable.GetUnderlyingType(property.PropertyType) != null)
                typed.Nullable();
            else
                typed.NotNullable();
        }
    }
}
