/*
 * Maps a name/value state table with a required, constant-limited name and an optional value.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Data;

public class FicStateBuilder : NopEntityBuilder<FicState>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(FicState.Name)).AsString(FattureInCloudDefaults.StateNameLength).NotNullable()
             .WithColumn(nameof(FicState.Value)).AsString(int.MaxValue).Nullable();
    }
}
