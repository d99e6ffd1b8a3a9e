// Stand-in for nopCommerce (not the real framework): the entity builder base class.
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

namespace Nop.Data.Mapping.Builders;

/// <summary>Lets a plug-in define some of its entity's columns itself; TableFor adds the rest by convention.</summary>
public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
{
    public abstract void MapEntity(CreateTableExpressionBuilder table);
}
