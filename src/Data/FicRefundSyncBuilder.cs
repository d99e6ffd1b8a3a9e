using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Data;

public class FicRefundSyncBuilder : NopEntityBuilder<FicRefundSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(FicRefundSync.RefundAmount)).AsDecimal(18, 4)
             .WithColumn(nameof(FicRefundSync.OrderId)).AsString(100).Nullable()
             .WithColumn(nameof(FicRefundSync.RefundType)).AsString(50).Nullable()
             .WithColumn(nameof(FicRefundSync.FicRefundType)).AsString(50).Nullable()
             .WithColumn(nameof(FicRefundSync.FicDocumentType)).AsString(64).Nullable()
             .WithColumn(nameof(FicRefundSync.SyncError)).AsString(4000).Nullable();
    }
}
